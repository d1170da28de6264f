// Stand-in for the WinNT:// provider of the Windows local account database: an entry is the
// registry key HKLM\SAM\<schemaClassName>\<name>, a property one value of it (a group's members under Members).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace System.DirectoryServices
{
    /// <summary>
    /// In this stub Invoke only records its last argument in Properties (Put into the named
    /// property, SetPassword into Password, any other method into Members, appended for Add and
    /// replacing otherwise) and returns null, unlike the real DirectoryEntry, which calls the named
    /// ADSI method on the native object.
    /// </summary>
    public class DirectoryEntry
    {
        internal string key;

        public DirectoryEntry(string path)
        {
            Path = path;
            Children = new DirectoryEntries(this);
        }

        public string Path { get; }
        public string Name { get { return Path.Substring(Path.LastIndexOf('/') + 1); } }
        public DirectoryEntries Children { get; }
        public PropertyCollection Properties { get; } = new PropertyCollection();

        public object Invoke(string methodName, params object[] args)
        {
            string property = methodName == "Put" ? (string)args[0] : methodName == "SetPassword" ? "Password" : "Members";
            if (methodName != "Add")
                Properties[property].Clear();
            Properties[property].Add(args[args.Length - 1]);
            return null;
        }

        public void CommitChanges()
        {
            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(key))
                foreach (KeyValuePair<string, PropertyValueCollection> p in Properties)
                    entry.SetValue(p.Key, p.Key == "Members" ? p.Value.Cast<string>().ToArray() : p.Value[0]);
        }
    }

    public class DirectoryEntries
    {
        readonly DirectoryEntry parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            this.parent = parent;
        }

        public DirectoryEntry Find(string name, string schemaClassName)
        {
            DirectoryEntry child = Add(name, schemaClassName);
            using (RegistryKey entry = Registry.LocalMachine.OpenSubKey(child.key))
            {
                if (entry == null)
                    throw new COMException(name + " not found");
                foreach (string n in entry.GetValueNames())
                {
                    object value = entry.GetValue(n);
                    child.Properties[n].AddRange(value as object[] ?? new[] { value });
                }
            }
            return child;
        }

        public DirectoryEntry Add(string name, string schemaClassName)
        {
            return new DirectoryEntry(parent.Path + "/" + name) { key = "SAM\\" + schemaClassName + "\\" + name };
        }
    }

    public class PropertyCollection : Dictionary<string, PropertyValueCollection>
    {
        public new PropertyValueCollection this[string name]
        {
            get
            {
                if (!ContainsKey(name))
                    Add(name, new PropertyValueCollection());
                return base[name];
            }
        }
    }

    public class PropertyValueCollection : List<object> { }
}
