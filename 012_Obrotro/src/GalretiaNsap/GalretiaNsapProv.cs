/*
 * Limits string lengths before writing NSAP events. Each public method passes its strings through
 * Truncate and forwards them, with the session id and any numeric value unchanged, to the matching
 * EventWrite method of GALRETIA_NSAP_PROVIDER. Truncate never returns null, so the base layer's
 * string fields are always non-null on this path.
 */
namespace Obrotro.GalretiaNsap
{
    /// <summary>
    /// Member functions for the NSAP Manifested SDK ETW provider.
    /// Only bounds validations on input parameters will be done here.
    /// All other functionalities of the SDK has to be done manually.
    /// </summary>
    public  class GalretiaNsapProv : GALRETIA_NSAP_PROVIDER {

        private const uint MAX_VIRTUAL_CHANNEL_LEN = 64;
        private const uint MAX_KEY_LEN = 64;
        private const uint MAX_VALUE_LEN = 512;
        private const uint MAX_CONTEXTINFO_LEN = 64;
       
        /// <summary>
        /// Null or empty input becomes the four-letter text "NULL". Longer input is cut to
        /// maxStringLen UTF-16 chars, so a 600-char Value with limit 512 keeps its first 512 chars;
        /// shorter input passes unchanged.
        /// </summary>
        static string Truncate(string value, uint maxStringLen)
        {
            if (string.IsNullOrEmpty(value))
                return "NULL";
            return (value.Length > maxStringLen) ? value.Substring(0, (int)maxStringLen) : value;
        }

        /// <summary>
        /// sessionId is a uint and is widened to the base method's ulong parameter, so it is always
        /// written as 8 bytes.
        /// </summary>
        public  bool NsapSetStringValue(string VirtualChannel, uint sessionId, string Key, string Value, string Context) {
            return EventWriteNSAP_SET_STRING_VALUE(Truncate(VirtualChannel, MAX_VIRTUAL_CHANNEL_LEN), sessionId, 
                    Truncate(Key, MAX_KEY_LEN), Truncate(Value, MAX_VALUE_LEN), Truncate(Context, MAX_CONTEXTINFO_LEN));

        }
        
        
        /// <summary>
        /// Only the strings are limited; the numeric Value passes through as is.
        /// </summary>
        public  bool NsapSetNumericValue(string VirtualChannel, uint sessionId, string Key, ulong Value, string Context) {
            return EventWriteNSAP_SET_NUMERIC_VALUE(Truncate(VirtualChannel, MAX_VIRTUAL_CHANNEL_LEN), sessionId, 
                    Truncate(Key, MAX_KEY_LEN), Value, Truncate(Context, MAX_CONTEXTINFO_LEN));
        }


        public  bool NsapSetEvent(string VirtualChannel, uint sessionId, string Key, string Context) {
            return EventWriteNSAP_SET_EVENT(Truncate(VirtualChannel, MAX_VIRTUAL_CHANNEL_LEN), sessionId, 
                    Truncate(Key, MAX_KEY_LEN), Truncate(Context, MAX_CONTEXTINFO_LEN));
        }

        
        /// <summary>
        /// Value is forwarded unchanged and written as 4 float bytes by the base layer.
        /// </summary>
        public  bool NsapSetFloatValue(string VirtualChannel, uint sessionId, string Key, float Value, string Context) {
            return EventWriteNSAP_SET_FLOAT_VALUE(Truncate(VirtualChannel, MAX_VIRTUAL_CHANNEL_LEN), sessionId, 
                    Truncate(Key, MAX_KEY_LEN), Value, Truncate(Context, MAX_CONTEXTINFO_LEN));
        }
    }
}
