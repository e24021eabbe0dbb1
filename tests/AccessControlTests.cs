using System.Security.AccessControl;
using Belveza.Security.AccessControl;
using Xunit;

namespace Belveza.Security.Tests;

public class AccessControlTests
{
    [Fact]
    public void ToStringNamesThePrincipalAndItsCombinedRights()
    {
        var entry = new AceEntry { PrincipalName = "BUILTIN\\Users", FileSystemRights = FileSystemRights.Read | FileSystemRights.Write };

        Assert.Equal("BUILTIN\\Users (Write, Read)", entry.ToString());
    }

    [Fact]
    public void SidStringsAreToldFromNames()
    {
        var wellKnown = new AceEntry { PrincipalName = "S-1-5-32-544" };
        Assert.True(wellKnown.IsWellKnown);
        Assert.True(wellKnown.IsSecurityIdentifier);

        var domainSid = new AceEntry { PrincipalName = "S-1-5-21-1004336348-1177238915-682003330-512" };
        Assert.False(domainSid.IsWellKnown);
        Assert.True(domainSid.IsSecurityIdentifier);

        var name = new AceEntry { PrincipalName = "CORP\\alice" };
        Assert.False(name.IsWellKnown);
        Assert.False(name.IsSecurityIdentifier);
        Assert.False(name.IsAdmin);
        Assert.False(name.IsSystem);

        var nameWithSid = new AceEntry { PrincipalName = "BUILTIN\\Users", SecurityIdentifier = "S-1-5-32-545" };
        Assert.True(nameWithSid.IsWellKnown);
        Assert.False(nameWithSid.IsSecurityIdentifier);
    }
}
