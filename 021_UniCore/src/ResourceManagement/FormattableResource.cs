namespace Uni.Core.ResourceManagement
{
    /// <summary>
    /// A resource to format with a value, written as one string ("Key:value") so that it can
    /// stand where a resource id is expected.
    /// </summary>
    public class FormattableResource
    {
        private const char Separator = ':';

        public FormattableResource(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }

        public string Value { get; }

        /// <summary>
        /// A plain resource id (no separator) gives a resource with no value.
        /// </summary>
        public static FormattableResource Parse(string text)
        {
            var separator = text.IndexOf(Separator);
            return separator < 0
                ? new FormattableResource(text, null)
                : new FormattableResource(text.Substring(0, separator), text.Substring(separator + 1));
        }

        public override string ToString() => Key + Separator + Value;
    }
}
