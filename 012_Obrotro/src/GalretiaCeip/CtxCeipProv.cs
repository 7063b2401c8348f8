namespace Obrotro.GalretiaCeip
{
    /// <summary>
    /// Member functions for the CEIP Manifested SDK ETW provider, the usage-data twin of
    /// GalretiaNsapProv. Only bounds validations on input parameters will be done here.
    /// </summary>
    public  class CtxCeipProv : GALRETIA_CEIP_PROVIDER {

        /// <summary>
        /// Null or empty text becomes the literal "NULL", since the templates read each Length;
        /// longer text is cut to CEIP_MAX_STRING_LENGTH characters.
        /// </summary>
        static string Truncate(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "NULL";
            return (value.Length > CeipConstants.CEIP_MAX_STRING_LENGTH) ? value.Substring(0, CeipConstants.CEIP_MAX_STRING_LENGTH) : value;
        }

        /// <summary>
        /// Grouped by client type, the caller's client id is the ClientType the event carries;
        /// otherwise the event gives no grouping hint.
        /// </summary>
        static uint ClientType(CEIP_GROUPING grouping, int clientId)
        {
            return (grouping == CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE) ? (uint)clientId : CeipConstants.CEIP_GROUPING_NO_HINT;
        }

        public  bool CeipSetStringValue(string Domain, string SubDomain, string Key, string Value, CEIP_GROUPING Grouping, int ClientId) {
            return EventWriteSET_STRING_VALUE(Truncate(Domain), Truncate(SubDomain), Truncate(Key), Truncate(Value), ClientType(Grouping, ClientId));
        }

        public  bool CeipSetNumericValue(string Domain, string SubDomain, string Key, ulong Value, CEIP_GROUPING Grouping, int ClientId) {
            return EventWriteSET_NUMERIC_VALUE(Truncate(Domain), Truncate(SubDomain), Truncate(Key), Value, ClientType(Grouping, ClientId));
        }

        public  bool CeipSetEvent(string Domain, string SubDomain, string Key, CEIP_GROUPING Grouping, int ClientId) {
            return EventWriteSET_EVENT(Truncate(Domain), Truncate(SubDomain), Truncate(Key), ClientType(Grouping, ClientId));
        }
    }
}
