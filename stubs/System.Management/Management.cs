// Stand-in for WMI's System.Management, which Mono does not implement: it answers
// "Select * From Win32_Process where Name='…'" from /proc, with only the members that UpdateApplier calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ObjectQuery
    {
        public ObjectQuery(String queryString)
        {
            QueryString = queryString;
        }

        public String QueryString { get; private set; }
    }

    public class ManagementObjectSearcher
    {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ObjectQuery query)
        {
            this.query = query;
        }

        /// <summary>One object for each running process whose executable file name is the query's Name, in any case.</summary>
        public ManagementObject[] Get()
        {
            String name = Regex.Match(query.QueryString, "Name='([^']*)'").Groups[1].Value;
            List<ManagementObject> found = new List<ManagementObject>();
            foreach (String dir in Directory.GetDirectories("/proc"))
            {
                try
                {
                    if (String.Compare(File.ReadAllText(Path.Combine(dir, "comm")).Trim(), name, true) == 0)
                    {
                        found.Add(new ManagementObject(dir));
                    }
                }
                catch (IOException)
                {
                }
            }
            return found.ToArray();
        }
    }

    public class ManagementObject
    {
        private readonly String procDir;

        internal ManagementObject(String procDir)
        {
            this.procDir = procDir;
        }

        /// <summary>GetOwner: puts the user name of the process's owner into args[0].</summary>
        public Object InvokeMethod(String methodName, Object[] args)
        {
            String uid = null;
            foreach (String line in File.ReadAllLines(Path.Combine(procDir, "status")))
            {
                if (line.StartsWith("Uid:"))
                {
                    uid = line.Split(new char[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
                }
            }
            foreach (String line in File.ReadAllLines("/etc/passwd"))
            {
                String[] fields = line.Split(':');
                if (fields.Length > 2 && fields[2] == uid)
                {
                    args[0] = fields[0];
                    break;
                }
            }
            return 0;
        }
    }
}
