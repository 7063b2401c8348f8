using System;
using System.Text;
using System.Reflection;
using System.Security;
using System.Globalization;
using System.Threading;

#region Contract

namespace Obrotro.Diagnostics.Events.Library
{
    /// <summary>
    /// The method that checks whether a trace level is enabled in the CdfTraceService.
    /// </summary>
    /// <remarks>
    /// Note that the category parameter is the zero-based category as used in the CdeEventManager (not in the CdfTraceService,
    /// where the zero category is unused).
    /// </remarks>
    /// <param name="category">The management event category to check</param>
    /// <param name="level">The level of the trace to check</param>
    /// <returns>True if the level is enabled</returns>
    public delegate bool TraceIsEnabled(int category, int level);
}

#endregion

namespace Obrotro.Diagnostics.Events.Library
{
    /// <summary>
    /// XML tracing helper methods.
    /// </summary>
    public static class Tracing
    {
        /// <summary>
        /// Shared by all threads and incremented only through Interlocked; every chunk of one blob
        /// carries the same value.
        /// </summary>
        static long sequence;

        public static readonly Guid CdeGuid = new Guid("CDE107C4-5480-4B2F-86B7-159879465BF3");
        const int CdfMaxTraceLength = 8191;

        /// <summary>
        /// CdfTraceService has a 16KB limit on the XML which may be sent on a trace channel,
        /// but we should not even attempt to trace anything as huge as that in case we have
        /// broken something.
        /// </summary>
        const int MaxXmlLength = 8000000;

        /// <summary>
        /// Length of the XML contributed by headers
        /// </summary>
        const int HeaderLength = 56;

        /// <summary>
        /// The sequence ({3}) is inserted bare, with no enclosing element, between the time
        /// elements and the method name.
        /// </summary>
        const string MainXml = "<e><v>{0}</v>{1}{2}{3}<p>{4}</p>{5}</e>";
        const string ArgumentXml = "<a><n>{0}</n><t>{1}</t><d>{2}</d></a>";

        /// <summary>
        /// Assemble a string of Xml with all the metrics of an event.
        /// </summary>
        public static StringBuilder ToXml(string version, long? time, long? highResTime, long? sequence, string fullyQualifiedMethodName, string[] argumentNames, string[] argumentTypeNames, string[] argumentValues)
        {
            var result = new StringBuilder();
            try
            {
                var arguments = new StringBuilder();
                for (int i = 0; i < argumentNames.Length; i++)
                {
                    // We ToString() all the parameter values.
                    // The value should always look the same in the trace as it does at runtime, modulo
                    // XML escaping.
                    string nullCheckedValue;
                    // A null value becomes a literal <null/> element. A string "<null/>" would be
                    // escaped, so the two stay distinguishable.
                    if (argumentValues[i] == null)
                    {
                        nullCheckedValue = "<null/>";
                    }
                    else
                    {
                        nullCheckedValue = SecurityElement.Escape(argumentValues[i]);
                    }

                    arguments.AppendFormat(CultureInfo.InvariantCulture, ArgumentXml, argumentNames[i], argumentTypeNames[i], nullCheckedValue);
                }

                string timeXml = string.Empty;
                // A null time or high-resolution time leaves its element out entirely rather than
                // emitting an empty one.
                if (time != null)
                {
                    timeXml = string.Format(CultureInfo.InvariantCulture, "<i>{0}</i>", time.ToString());
                }

                string highResTimeXml = string.Empty;
                if (highResTime != null)
                {
                    highResTimeXml = string.Format(CultureInfo.InvariantCulture, "<h>{0}</h>", highResTime.ToString());
                }

                result.AppendFormat(CultureInfo.InvariantCulture, MainXml, version, timeXml, highResTimeXml, sequence == null ? string.Empty : sequence.ToString(), fullyQualifiedMethodName, arguments);
            }
            catch (Exception exception)
            {
                // This is potentially very odd in a trace, but if there is a bug assembling XML, I don't really
                // want to be told the server has gone down because someone didn't test the CDE under all the 
                // different argument types.
                result.Insert(0, exception.ToString());
            }

            return result;
        }

        /// <summary>
        /// Trace xml with CDE packet-lengthening markup.
        /// </summary>
        public static void TraceXmlBlob(Action<string> trace, StringBuilder xml)
        {
            // An oversized blob emits only the GUID marker plus "---" and consumes no sequence
            // number.
            if (xml.Length > MaxXmlLength)
            {
                // Doubled braces print literal braces, so the GUID appears as "{guid}".
                trace.Invoke(string.Format(CultureInfo.InvariantCulture, "{{{0}}}---", CdeGuid.ToString()));
                return;
            }

            var theSequence = Interlocked.Increment(ref sequence);

            if (xml.Length + HeaderLength > CdfMaxTraceLength)
            {
                // Each chunk carries at most 8135 characters (8191 - 56 for the header). For
                // example, 20000 characters give 1 + 20000/8135 = 3 chunks of 8135, 8135 and 5730.
                int length = 1 + xml.Length / (CdfMaxTraceLength - HeaderLength);

                int position = 0;
                for (int subMessage = 0; subMessage < length; subMessage++)
                {
                    int subLength = CdfMaxTraceLength - HeaderLength;
                    if (position + subLength > xml.Length)
                    {
                        subLength = xml.Length - position;
                    }
                    // The chunk header reads sequence-index-count, so a reader can reassemble the
                    // chunks by sequence and order them by index.
                    trace.Invoke(string.Format(CultureInfo.InvariantCulture, "{{{0}}}-{1}-{2}-{3}--{4}", CdeGuid.ToString(), theSequence, subMessage, length, xml.ToString(position, subLength)));
                    // Advances by the full chunk size, because only the last chunk is shorter.
                    position += CdfMaxTraceLength - HeaderLength;
                }
            }
            else
            {
                trace.Invoke(string.Format(CultureInfo.InvariantCulture, "{{{0}}}{1}", CdeGuid.ToString(), xml.ToString()));
            }
        }

        public static TraceIsEnabled GetIsEnabledDelegate(object trace)
        {
            try
            {
                // Only a non-public instance method named IsEnabled is looked up; public or static
                // methods are not found.
                var method = trace.GetType().GetMethod("IsEnabled", BindingFlags.NonPublic | BindingFlags.Instance);
                if (method != null)
                {
                    // CreateDelegate throws if the signature does not match (int, int) returning
                    // bool; the catch turns that into null.
                    return (TraceIsEnabled)Delegate.CreateDelegate(typeof(TraceIsEnabled), trace, method);
                }
                return null;
            }
            catch (Exception)
            {
                // Ignore any problems
            }
            return null;
        }
    }
}
