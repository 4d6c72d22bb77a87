// Stand-in for the host's plug-in attributes, which its plug-in loader reads.
using System;

namespace Nokia.RD.PlugIn.Attributes
{
    public enum PlugInCreationMode
    {
        Automatic
    }

    public enum PlugInVisualStyle
    {
        NotVisual
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PlugInAttribute : Attribute
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public PlugInCreationMode CreationMode { get; set; }

        public PlugInVisualStyle VisualStyle { get; set; }

        public bool CanAutoStart { get; set; }
    }

    [AttributeUsage(AttributeTargets.Constructor)]
    public sealed class PlugInConstructorAttribute : Attribute
    {
    }
}
