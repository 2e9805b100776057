// Stand-in for Microsoft.Web.Administration.dll, the IIS administration library (installed with
// IIS, not served by NuGet). It holds only the types and members that WebServerTools (005) calls:
// sites with their bindings and applications, and application pools. There is no IIS here, so a
// ServerManager holds no sites and no pools; on a Lync server the real library takes its place.
using System;
using System.Collections.Generic;
using System.Net;

namespace Microsoft.Web.Administration
{
    public enum ObjectState { Starting = 0, Started = 1, Stopping = 2, Stopped = 3, Unknown = 4 }

    public class ServerManager : IDisposable
    {
        public List<Site> Sites { get; } = new List<Site>();
        public List<ApplicationPool> ApplicationPools { get; } = new List<ApplicationPool>();
        public void Dispose() { }
    }

    public class Site
    {
        public List<Binding> Bindings { get; } = new List<Binding>();
        public List<Application> Applications { get; } = new List<Application>();
    }

    public class Binding
    {
        public IPEndPoint EndPoint { get; set; }
    }

    public class Application
    {
        public string Path { get; set; }
        public string ApplicationPoolName { get; set; }
        public List<VirtualDirectory> VirtualDirectories { get; } = new List<VirtualDirectory>();
    }

    public class VirtualDirectory
    {
        public string PhysicalPath { get; set; }
    }

    public class ApplicationPool
    {
        public string Name { get; set; }
        public ObjectState State { get; private set; } = ObjectState.Stopped;
        public ObjectState Start() { return State = ObjectState.Started; }
        public ObjectState Stop() { return State = ObjectState.Stopped; }
    }
}
