using System.Globalization;
using System.Resources;

namespace Uni.Core.ResourceManagement
{
    /// <summary>
    /// Turns a resource id, or a FormattableResource, into its text.
    /// </summary>
    public abstract class ResourceConverter
    {
        protected abstract ResourceManager ResourceManager { get; }

        /// <summary>
        /// An id that names no resource is given back as it is.
        /// </summary>
        public virtual string Convert(string resource)
        {
            if (string.IsNullOrEmpty(resource))
            {
                return resource;
            }
            var formattable = FormattableResource.Parse(resource);
            var text = ResourceManager.GetString(formattable.Key, CultureInfo.CurrentUICulture) ?? formattable.Key;
            return formattable.Value == null ? text : string.Format(CultureInfo.CurrentCulture, text, formattable.Value);
        }
    }
}
