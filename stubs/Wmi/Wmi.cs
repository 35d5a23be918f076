using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    // PLACEHOLDER (issue 8): to be replaced
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string query) { }
        public ManagementObjectCollection Get() { throw new NotImplementedException(); }
        public void Dispose() { }
    }
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        List<ManagementObject> items = new List<ManagementObject>();
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }
    public class ManagementObject
    {
        public object this[string name] { get { return null; } }
        public object InvokeMethod(string method, object[] args) { throw new NotImplementedException(); }
        public void Delete() { throw new NotImplementedException(); }
    }
}
