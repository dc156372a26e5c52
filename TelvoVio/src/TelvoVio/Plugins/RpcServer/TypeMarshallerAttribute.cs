/*
 * Marks an ITypeMarshaller class with the source and target types TypeMarshaller registers it
 * under; each pair may be registered only once.
 */
using System;

namespace TelvoVio.Plugins.RpcServer
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TypeMarshallerAttribute : Attribute
    {
        public readonly Type FromType;
        public readonly Type ToType;

        public TypeMarshallerAttribute(Type fromType, Type toType)
        {
            FromType = fromType;
            ToType = toType;
        }
    }
}
