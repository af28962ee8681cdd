/*
 * Exposes localized strings as dynamic members. The constructor copies each public property value
 * of Strings into one static dictionary, and dynamic member access and GetValue/SetValue read and
 * write that same dictionary. Because the dictionary is static, every instance shares it, and each
 * new instance re-reads Strings, overwriting values set earlier.
 */
using Calrivel.Properties;
using System.Collections.Generic;
using System.Reflection;
using System.Dynamic;

namespace Calrivel.Resources
{
    public class I18nStrings : DynamicObject
    {
        private static readonly Dictionary<string, object> _dynamicProperties = new Dictionary<string, object>();

        public object GetValue(string name)
        {
            object value = null;
            // An unknown name leaves value null, so this returns null instead of throwing.
            _dynamicProperties.TryGetValue(name, out value);
            return value;
        }

        public void SetValue(string name, object value)
        {
            if (_dynamicProperties.ContainsKey(name))
            {
                _dynamicProperties[name] = value;
            }
            else
            {
                _dynamicProperties.Add(name, value);
            }
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            return _dynamicProperties.Keys;
        }

        public override bool TrySetMember(
            SetMemberBinder binder, object value)
        {
            if (_dynamicProperties.ContainsKey(binder.Name))
            {
                _dynamicProperties[binder.Name] = value;
            }
            else
                {
                _dynamicProperties.Add(binder.Name, value);
            }

            // Always succeeds, so assigning any new member name adds a key.
            return true;
        }
        
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // Returns false for unknown names, which makes a C# dynamic read throw a runtime
            // binder exception.
            return _dynamicProperties.TryGetValue(binder.Name, out result);
        }

        public I18nStrings()
        {
            foreach (PropertyInfo property in typeof(Strings).GetProperties())
            {
                if(_dynamicProperties.ContainsKey(property.Name)) { 
                    // Runs when an earlier instance already loaded this key, replacing any runtime
                    // value.
                    _dynamicProperties[property.Name] = property.GetValue(null);
                } else
                {
                    _dynamicProperties.Add(property.Name, property.GetValue(null));
                }
            }
            }
    }
}
