// Stand-in for System.Management (WMI), which Mono does not implement: answers
// "Select * From Win32_Process Where ParentProcessId=N" from /proc.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex ChildrenQuery = new Regex(@"^Select \* From Win32_Process Where ParentProcessId=(\d+)$", RegexOptions.IgnoreCase);

        private string Query { get; }

        public ManagementObjectSearcher(string query)
        {
            Query = query;
        }

        public ManagementObjectCollection Get()
        {
            var match = ChildrenQuery.Match(Query);
            if (!match.Success)
            {
                // Any query other than the child-process one throws NotSupportedException in this
                // stub, unlike System.Management, which hands the query to WMI.
                throw new NotSupportedException("Query not supported: " + Query);
            }
            var parentId = match.Groups[1].Value;
            var children = new List<ManagementBaseObject>();
            foreach (var directory in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
            {
                string stat;
                try
                {
                    stat = File.ReadAllText(Path.Combine(directory, "stat"));
                }
                catch (IOException)
                {
                    continue;
                }
                // pid (comm) state ppid ...: comm may hold blanks, so fields are read after the last ')'.
                var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                if (fields[1] == parentId)
                {
                    children.Add(new ManagementBaseObject(int.Parse(Path.GetFileName(directory))));
                }
            }
            return new ManagementObjectCollection(children);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private List<ManagementBaseObject> Objects { get; }

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            Objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return Objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        private int ProcessId { get; }

        internal ManagementBaseObject(int processId)
        {
            ProcessId = processId;
        }

        /// <summary>
        /// Only ProcessID is answered; an unknown property throws ArgumentException in this stub,
        /// whereas System.Management throws ManagementException.
        /// </summary>
        public object this[string propertyName] => propertyName == "ProcessID" ? (object)ProcessId : throw new ArgumentException("Not found: " + propertyName);
    }
}
