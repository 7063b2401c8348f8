using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Uni.Core.ResourceManagement
{
    /// <summary>
    /// Fills the {Name} placeholders of a message from an error's category data. A value whose
    /// name ends in ResourceId is itself a resource, converted to its text.
    /// </summary>
    public class ResourceFormatter
    {
        private static readonly Regex Placeholder = new Regex(@"\{([A-Za-z_]\w*)\}");
        private readonly ResourceConverter _converter;

        public ResourceFormatter(ResourceConverter converter)
        {
            _converter = converter;
        }

        public string Format(string template, IDictionary<string, string> data)
        {
            return Placeholder.Replace(template, m =>
            {
                var name = m.Groups[1].Value;
                if (data == null || !data.TryGetValue(name, out var value))
                {
                    return string.Empty;
                }
                return name.EndsWith("ResourceId") ? _converter.Convert(value) : value;
            });
        }
    }
}
