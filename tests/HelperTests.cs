using System;
using System.Text;
using Belveza.Security;
using Belveza.Security.TOTP;
using Xunit;

namespace Belveza.Security.Tests;

public class HelperTests
{
    [Fact]
    public void FromDomainChoosesThePort()
    {
        Assert.Equal("LDAP://corp.example:389", LDAPUrlBuilder.FromDomain("corp.example").ToString());
        Assert.Equal("LDAP://corp.example:636", LDAPUrlBuilder.FromDomain("corp.example", useSSL: true).ToString());
        Assert.Equal("LDAP://corp.example:3268", LDAPUrlBuilder.FromDomain("corp.example", gc: true).ToString());
        Assert.Equal("LDAP://corp.example:3269", LDAPUrlBuilder.FromDomain("corp.example", true, true).ToString());
        Assert.Throws<ArgumentException>(() => LDAPUrlBuilder.FromDomain(""));
    }

    [Fact]
    public void FromEnvironmentReadsUserDnsDomain()
    {
        var saved = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
        try
        {
            Environment.SetEnvironmentVariable("USERDNSDOMAIN", "corp.example");
            Assert.Equal("LDAP://corp.example:636", LDAPUrlBuilder.FromEnvironment(useSSL: true).ToString());
            Environment.SetEnvironmentVariable("USERDNSDOMAIN", null);
            Assert.Throws<Exception>(() => LDAPUrlBuilder.FromEnvironment());
        }
        finally
        {
            Environment.SetEnvironmentVariable("USERDNSDOMAIN", saved);
        }
    }

    [Theory]
    [InlineData("", "")]
    [InlineData("f", "MY")]
    [InlineData("fo", "MZXQ")]
    [InlineData("foo", "MZXW6")]
    [InlineData("foob", "MZXW6YQ")]
    [InlineData("fooba", "MZXW6YTB")]
    [InlineData("foobar", "MZXW6YTBOI")]
    public void Base32EncodesRfc4648Vectors(string data, string expected)
    {
        Assert.Equal(expected, Base32.Encode(Encoding.ASCII.GetBytes(data)));
    }

    [Fact]
    public void UnixTimeConvertsBothWays()
    {
        Assert.Equal(new DateTime(2001, 9, 9, 1, 46, 40, DateTimeKind.Utc), 1000000000L.FromUnixTime());
        Assert.Equal(1000000000L, new DateTime(2001, 9, 9, 1, 46, 40, DateTimeKind.Utc).ToUnixTime());
    }
}
