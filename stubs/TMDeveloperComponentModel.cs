// Stand-in for the framework's Agilent.TMDeveloper.ComponentModel: marks a field as a resource that
// the framework binds by name.
using System;

namespace Agilent.TMDeveloper.ComponentModel
{
    public enum ResourceKind
    {
        Submodule,
        RfSourceReference,
        MeasurementDriver
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ResourceAttribute : Attribute
    {
        public ResourceAttribute(ResourceKind kind, string name)
        {
            Kind = kind;
            Name = name;
        }

        public ResourceKind Kind { get; private set; }
        public string Name { get; private set; }
    }
}
