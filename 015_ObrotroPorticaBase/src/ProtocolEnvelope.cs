namespace Obrotro.Portica.Base
{
    /// <summary>
    /// This class is for plugging-in serialization and compression
    /// mechanisms.  Upon serializing a message, the method PostSerialize
    /// is executed.  It is intended to transform the message after
    /// it has been serialized.  For example, compression may be applied
    /// to the serialized message.
    /// 
    /// It is also intended to perform extra processing prior to
    /// the de-serialization of a message.  This would be the opportunity
    /// to uncompress a serialized message prior to the de-serialization
    /// process.
    /// 
    /// Some mechanisms may require some extra bytes to be prepended
    /// before the message is deserialized.  For example, let's say
    /// encryption has been applied and a cryptographic signature
    /// is recorded in the beginning of the serialized blob sent
    /// over the socket.  Two numbers must be supplied: one number
    /// indicates how many bytes at the beginning of the blob
    /// must be extracted and saved away during post-serialization
    /// and then restored during pre-deserialization; another
    /// number indicates how many of those blob bytes should be
    /// kept by the client after the pre-deserialization process.
    /// </summary>
    public class ProtocolEnvelope 
    {
        /// <summary>
        /// Construct the instance of the protocol envelope
        /// </summary>
        public ProtocolEnvelope()
        {
        }

        /// <summary>
        /// This method is invoked immediately following the
        /// serialization of the supplied message.  It is intended
        /// only to manipulate the serialized message in some manner.
        /// For example, compression.
        /// </summary>
        /// <param name="message">The message holding the serialized blob</param>
        public virtual void PostSerialize(Message message)
        {
        }

        /// <summary>
        /// This method is invoked immediately prior to the de-serialization
        /// of the supplied message.  Normally this method is intended
        /// only to manipulate the serialized blob stored in the 
        /// message.  For example, decompression of the blob must
        /// occur prior to the de-serialization.
        /// </summary>
        /// <param name="message">The message holding the serialized blob</param>
        public virtual void PreDeserialize(Message message)
        {
        }

        /// <summary>
        /// This property informs the calling environment of the number
        /// of bytes that must be retained after the post-serialization envelope
        /// method executes.  The number of bytes retrieved forms
        /// the beginning header of the serialized message.
        /// </summary>
        public virtual int PostSerializeHeaderSize
        {
            // The default envelope transforms nothing, so no header bytes are set aside; an
            // override that prepends bytes in PostSerialize must report their count here.
            get { return 0; }
        }

        /// <summary>
        /// This property informs the calling environment of the number of
        /// header bytes that are required before the pre-deserialization
        /// envelope method should be executed and the number of
        /// bytes that should be retained after the pre-deserialization
        /// envelope method.
        /// </summary>
        public virtual int PreDeserializeHeaderSize
        {
            // Zero means the default envelope needs no header before PreDeserialize runs and keeps
            // none afterwards; an override should match the count its PostSerialize counterpart
            // reports.
            get { return 0; }
        }
    }
}
