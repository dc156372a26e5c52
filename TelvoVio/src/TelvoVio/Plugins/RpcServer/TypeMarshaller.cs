/*
 * Converts values between types for RPC arguments, using converters registered by source and
 * target type and falling back to JsonMarshaller.Marshal. AutoloadMarshallers finds every class in
 * the running assembly that implements ITypeMarshaller and registers one instance per (from, to)
 * pair, read from its TypeMarshaller attribute. Registration and lookup lock on the instance,
 * while the conversion itself runs outside the lock.
 */
using IXRIVIA.Reflection.Proxies.Marshalling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TelvoVio.Plugins.RpcServer
{
    public class TypeMarshaller
    {
        /// <summary>
        /// Two levels: source type, then target type, mapping to a single converter instance reused
        /// for every call.
        /// </summary>
        private readonly Dictionary<Type, Dictionary<Type, ITypeMarshaller>> _marshallers;

        public TypeMarshaller()
        {
            _marshallers = new Dictionary<Type, Dictionary<Type, ITypeMarshaller>>();
        }

        public void AutoloadMarshallers()
        {
            var targetType = typeof(ITypeMarshaller);
            // Sorting by name fixes the registration order; a matching class without the
            // attribute, or a second class for a pair already registered, makes AddMarshaller
            // throw and ends the scan.
            foreach (var t in Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => targetType.IsAssignableFrom(t) && t.IsClass)
                .OrderBy(t => t.Name))
            {
                AddMarshaller(t);
            }
        }

        public void AddMarshaller(Type marshallerType)
        {
            lock (this)
            {
                var attr = marshallerType.GetCustomAttribute(typeof(TypeMarshallerAttribute)) as TypeMarshallerAttribute;
                if (attr == null)
                {
                    throw new Exception("ITypeMarshaller object must be decorated with TypeMarshaller attribute");
                }

                if (!_marshallers.ContainsKey(attr.FromType))
                {
                    _marshallers.Add(attr.FromType, new Dictionary<Type, ITypeMarshaller>());
                }

                if (!_marshallers[attr.FromType].ContainsKey(attr.ToType))
                {
                    // Activator needs a public parameterless constructor; the one instance created
                    // here serves all conversions for this pair.
                    _marshallers[attr.FromType].Add(attr.ToType, Activator.CreateInstance(marshallerType) as ITypeMarshaller);
                }
                else
                {
                    throw new Exception($"marshaller already registered to convert type '{attr.FromType.Name}' to type '{attr.ToType.Name}'");
                }
            }
        }

        public bool TryMarshalObject<FromType, ToType>(FromType sourceObject, out ToType destObject)
        {
            var success = TryMarshalObject(typeof(FromType), sourceObject, typeof(ToType), out object dest);
            destObject = (ToType)dest;
            return success;
        }

        public bool TryMarshalObject(Type fromType, object sourceObject, Type toType, out object destObject)
        {
            ITypeMarshaller marshaller = null;

            lock (this)
            {
                if (_marshallers.ContainsKey(fromType) && _marshallers[fromType].ContainsKey(toType))
                {
                    marshaller = _marshallers[fromType][toType];
                }
            }

            // A registered converter's answer is returned as is, even false; the JSON fallback is
            // tried only when no converter exists for the pair.
            if (marshaller != null)
            {
                return marshaller.TryMarshalObject(sourceObject, out destObject);
            }

            try
            {
                destObject = JsonMarshaller.Marshal(sourceObject, toType);
                return true;
            }
            catch (Exception)
            {
                destObject = null;
                // The fallback's own exception is replaced, so callers see only the type pair that
                // could not be converted.
                throw new Exception($"could not find a marshaller to convert type {fromType.Name} to {toType.Name}");
            }
        }
    }
}
