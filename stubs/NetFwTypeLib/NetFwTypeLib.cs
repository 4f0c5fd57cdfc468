// Stand-in for NetFwTypeLib, the Windows Firewall's COM type library, which isn't here:
// the interfaces HandlingWrapper.VerifyFirewallIsOpen reaches, and nothing that implements them.
using System;
using System.Collections;

namespace NetFwTypeLib
{
    public interface INetFwMgr
    {
        INetFwPolicy LocalPolicy { get; }
    }

    public interface INetFwPolicy
    {
        INetFwProfile CurrentProfile { get; }
    }

    public interface INetFwProfile
    {
        Boolean FirewallEnabled { get; }
        INetFwAuthorizedApplications AuthorizedApplications { get; }
    }

    public interface INetFwAuthorizedApplications : IEnumerable
    {
        Int32 Count { get; }
        void Add(INetFwAuthorizedApplication inApplication);
    }

    public interface INetFwAuthorizedApplication
    {
        String Name { get; set; }
        String ProcessImageFileName { get; set; }
        Boolean Enabled { get; set; }
    }
}
