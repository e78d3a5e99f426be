// Stand-in for the xCAD.NET framework (Xarial.XCad), which is not available here: only what the add-in uses.
using System;
using System.Drawing;
using System.Reflection;

namespace Xarial.XCad.Base.Attributes
{
    /// <summary>Title of a command group or command.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public class TitleAttribute : Attribute
    {
        public string Title { get; }

        public TitleAttribute(string title)
        {
            Title = title;
        }
    }

    /// <summary>Icon of a command group or command, read from a static image property of a resource class.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public class IconAttribute : Attribute
    {
        public Type ResourceType { get; }
        public string ResourceName { get; }

        public IconAttribute(Type resourceType, string resourceName)
        {
            ResourceType = resourceType;
            ResourceName = resourceName;
        }

        public Image GetImage()
        {
            PropertyInfo prop = ResourceType.GetProperty(ResourceName,
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return prop?.GetValue(null) as Image;
        }
    }
}

namespace Xarial.XCad.UI.Commands.Attributes
{
    /// <summary>Marks an enum as a command group; the id is the group's user id.</summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class CommandGroupInfoAttribute : Attribute
    {
        public int UserId { get; }

        public CommandGroupInfoAttribute(int userId)
        {
            UserId = userId;
        }
    }
}
