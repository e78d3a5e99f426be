// Stand-in for the xCAD.NET framework (Xarial.XCad), which is not available here: only what the add-in uses.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Xarial.XCad.Base.Attributes;
using Xarial.XCad.Enums;
using Xarial.XCad.UI.Commands.Attributes;

namespace Xarial.XCad.Enums
{
    /// <summary>Whether a command group is in the host's UI.</summary>
    public enum CommandGroupState_e
    {
        Created,
        Removed
    }
}

namespace Xarial.XCad.UI.Commands
{
    /// <summary>One command of a group, as read from the enum field's attributes.</summary>
    public class CommandSpec
    {
        public object Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public Image Icon { get; set; }
    }

    /// <summary>A command group built from an enum; raises CommandClick with the enum value.</summary>
    public class CommandGroup<TCmdEnum> : IXCommandGroup where TCmdEnum : Enum
    {
        public event Action<TCmdEnum> CommandClick;

        public int Id { get; }
        public string Title { get; }
        public string Description { get; }
        public Image Icon { get; }
        public IReadOnlyList<CommandSpec> Commands { get; }
        public CommandGroupState_e State { get; set; } = CommandGroupState_e.Created;

        internal CommandGroup()
        {
            Type type = typeof(TCmdEnum);
            Id = type.GetCustomAttribute<CommandGroupInfoAttribute>()?.UserId ?? 0;
            Title = type.GetCustomAttribute<TitleAttribute>()?.Title ?? type.Name;
            Description = type.GetCustomAttribute<DescriptionAttribute>()?.Description;
            Icon = type.GetCustomAttribute<IconAttribute>()?.GetImage();
            Commands = type.GetFields(BindingFlags.Public | BindingFlags.Static)
                .Select(f => new CommandSpec
                {
                    Id = f.GetValue(null),
                    Title = f.GetCustomAttribute<TitleAttribute>()?.Title ?? f.Name,
                    Description = f.GetCustomAttribute<DescriptionAttribute>()?.Description,
                    Icon = f.GetCustomAttribute<IconAttribute>()?.GetImage()
                })
                .ToList();
        }

        /// <summary>Called by the host when the user clicks a command of this group; a removed group does nothing.</summary>
        public void Click(object commandId)
        {
            if (State == CommandGroupState_e.Created)
            {
                CommandClick?.Invoke((TCmdEnum)commandId);
            }
        }
    }

    /// <summary>What a host sees of a command group, whatever its enum.</summary>
    public interface IXCommandGroup
    {
        int Id { get; }
        string Title { get; }
        string Description { get; }
        Image Icon { get; }
        IReadOnlyList<CommandSpec> Commands { get; }
        CommandGroupState_e State { get; set; }
        void Click(object commandId);
    }

    /// <summary>The add-in's command manager: keeps the groups the add-in adds.</summary>
    public class CommandManager
    {
        private readonly List<IXCommandGroup> _groups = new List<IXCommandGroup>();

        public IReadOnlyList<IXCommandGroup> CommandGroups => _groups;

        public CommandGroup<TCmdEnum> AddCommandGroup<TCmdEnum>() where TCmdEnum : Enum
        {
            var group = new CommandGroup<TCmdEnum>();
            _groups.Add(group);
            return group;
        }

        internal void RemoveAll()
        {
            foreach (IXCommandGroup group in _groups)
            {
                group.State = CommandGroupState_e.Removed;
            }
            _groups.Clear();
        }
    }
}
