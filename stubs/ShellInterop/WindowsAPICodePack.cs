// Stand-in for Microsoft.WindowsAPICodePack.Shell (ShellObject, ShellProperty<T>), used by
// 002 Utility/Recycle.cs: the file name and, for an item of the desktop trash, where it was
// deleted from and when.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using ShellInterop;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellObject : IDisposable
    {
        private ShellObject(ShellPropertyCollection properties)
        {
            Properties = new ShellProperties(properties);
        }

        public ShellProperties Properties { get; }

        /// <summary>
        /// Any string gives an object here: outside the trash only System.FileName is set, taken
        /// from the string itself. The library's FromParsingName throws when the name does not
        /// resolve to a shell item.
        /// </summary>
        public static ShellObject FromParsingName(string parsingName)
        {
            var properties = new ShellPropertyCollection();
            if (Trash.TryGetInfo(parsingName, out string origin, out DateTime? deleted))
            {
                properties["System.FileName"] = new ShellProperty<string>(Path.GetFileName(origin));
                properties["System.Recycle.DeletedFrom"] = new ShellProperty<string>(Path.GetDirectoryName(origin));
                properties["System.Recycle.DateDeleted"] = new ShellProperty<DateTime?>(deleted);
            }
            else
            {
                properties["System.FileName"] = new ShellProperty<string>(Path.GetFileName(parsingName));
            }
            return new ShellObject(properties);
        }

        // No native shell item to release here.
        public void Dispose()
        {
        }
    }
}

namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
    public interface IShellProperty
    {
        object ValueAsObject { get; }
    }

    public class ShellProperty<T> : IShellProperty
    {
        public ShellProperty(T value)
        {
            Value = value;
        }

        public T Value { get; }

        public object ValueAsObject => Value;
    }

    public class ShellPropertyCollection : Dictionary<string, IShellProperty>
    {
    }

    public class ShellProperties
    {
        public ShellProperties(ShellPropertyCollection properties)
        {
            DefaultPropertyCollection = properties;
        }

        public ShellPropertyCollection DefaultPropertyCollection { get; }

        public IShellProperty GetProperty(string canonicalName)
        {
            DefaultPropertyCollection.TryGetValue(canonicalName, out IShellProperty property);
            return property;
        }
    }
}
