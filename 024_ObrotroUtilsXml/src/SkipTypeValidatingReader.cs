using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace Obrotro.Utils.Xml
{
    /// <summary>
    /// A reader that validates a document against a schema while it is read, and reports each
    /// validation error as an XmlSchemaValidationException, except inside an element of the one
    /// given extension type: the content of such elements is left unchecked. The schema
    /// information of the nodes read is passed on, so a document loaded through it is typed.
    /// </summary>
    public class SkipTypeValidatingReader : XmlReader
    {
        private readonly XmlReader _reader;
        private readonly XmlQualifiedName _skipType;
        // Depth of the extension-typed element being read, or -1 outside one.
        private int _skipDepth = -1;

        public SkipTypeValidatingReader(TextReader input, string skipTypeName, string ns, XmlReader schema)
        {
            _skipType = new XmlQualifiedName(skipTypeName, ns);
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.Schemas.Add(ns, schema);
            settings.ValidationType = ValidationType.Schema;
            settings.IgnoreWhitespace = true;
            settings.CloseInput = true;
            settings.ValidationEventHandler += OnValidationEvent;
            _reader = XmlReader.Create(input, settings);
        }

        private void OnValidationEvent(object sender, ValidationEventArgs e)
        {
            if (_skipDepth < 0 && e.Severity == XmlSeverityType.Error)
            {
                throw e.Exception;
            }
        }

        public override bool Read()
        {
            // Leaving the extension element: its end (or its empty self) was the last node read.
            if (_skipDepth >= 0 && _reader.Depth == _skipDepth
                && (_reader.NodeType == XmlNodeType.EndElement || _reader.IsEmptyElement))
            {
                _skipDepth = -1;
            }
            bool read = _reader.Read();
            if (read && _skipDepth < 0 && _reader.NodeType == XmlNodeType.Element
                && _reader.SchemaInfo != null && _reader.SchemaInfo.SchemaType != null
                && _reader.SchemaInfo.SchemaType.QualifiedName == _skipType)
            {
                _skipDepth = _reader.Depth;
            }
            return read;
        }

        public override IXmlSchemaInfo SchemaInfo { get { return _reader.SchemaInfo; } }
        public override XmlReaderSettings Settings { get { return _reader.Settings; } }
        public override int AttributeCount { get { return _reader.AttributeCount; } }
        public override string BaseURI { get { return _reader.BaseURI; } }
        public override int Depth { get { return _reader.Depth; } }
        public override bool EOF { get { return _reader.EOF; } }
        public override bool IsEmptyElement { get { return _reader.IsEmptyElement; } }
        public override string LocalName { get { return _reader.LocalName; } }
        public override string NamespaceURI { get { return _reader.NamespaceURI; } }
        public override XmlNameTable NameTable { get { return _reader.NameTable; } }
        public override XmlNodeType NodeType { get { return _reader.NodeType; } }
        public override string Prefix { get { return _reader.Prefix; } }
        public override ReadState ReadState { get { return _reader.ReadState; } }
        public override string Value { get { return _reader.Value; } }
        public override string GetAttribute(int i) { return _reader.GetAttribute(i); }
        public override string GetAttribute(string name) { return _reader.GetAttribute(name); }
        public override string GetAttribute(string name, string namespaceURI) { return _reader.GetAttribute(name, namespaceURI); }
        public override string LookupNamespace(string prefix) { return _reader.LookupNamespace(prefix); }
        public override bool MoveToAttribute(string name) { return _reader.MoveToAttribute(name); }
        public override bool MoveToAttribute(string name, string ns) { return _reader.MoveToAttribute(name, ns); }
        public override bool MoveToElement() { return _reader.MoveToElement(); }
        public override bool MoveToFirstAttribute() { return _reader.MoveToFirstAttribute(); }
        public override bool MoveToNextAttribute() { return _reader.MoveToNextAttribute(); }
        public override bool ReadAttributeValue() { return _reader.ReadAttributeValue(); }
        public override void ResolveEntity() { _reader.ResolveEntity(); }

        public override void Close()
        {
            _reader.Close();
        }
    }
}
