/*
 * These tests drive SSPIServer through a token exchange. Each test builds a server, acquires
 * credentials, feeds it inbound tokens and checks State after each call. The first call returns
 * the challenge, and the answer to it ends in AuthSuccess or AuthFailed. A malformed or empty
 * token throws instead. Each server is disposed when its using scope ends.
 */
using System;
using System.Linq;
using System.Text;
using Belveza.Security.SSPI;
using Xunit;

namespace Belveza.Security.Tests;

/// <summary>
/// SSPIServer over the secur32 stand-in: a first token "HELO…" gets the challenge "CHAL" + 8 bytes,
/// and the answer is "RESP" + each challenge byte plus one.
/// </summary>
public class SSPITests
{
    static readonly byte[] Hello = Encoding.ASCII.GetBytes("HELO client");

    /// <summary>
    /// Adds the "RESP" prefix to the challenge bytes after its four-byte tag, each shifted by add.
    /// With add 1, a challenge byte 0x10 becomes 0x11.
    /// </summary>
    static byte[] Answer(byte[] challenge, int add) => Encoding.ASCII.GetBytes("RESP").Concat(challenge.Skip(4).Select(b => (byte)(b + add))).ToArray();

    static SSPIServer StartServer(string packageName)
    {
        var server = new SSPIServer(packageName);
        // Every test acquires credentials here before it processes any token.
        server.AcquireCredentials();
        return server;
    }

    [Fact]
    public void HandshakeWithTheRightAnswerSucceeds()
    {
        using var server = StartServer("Negotiate");

        var challenge = server.ProcessInboundPackage(Hello);
        Assert.Equal(SSPIAuthState.AuthContinue, server.State);
        Assert.Equal(12, challenge.Length);
        Assert.Equal("CHAL", Encoding.ASCII.GetString(challenge, 0, 4));

        Assert.Empty(server.ProcessInboundPackage(Answer(challenge, 1)));
        Assert.Equal(SSPIAuthState.AuthSuccess, server.State);
        server.Impersonate();
        server.RevertToSelf();
    }

    [Fact]
    public void WrongAnswerFailsAndMalformedTokenIsAnError()
    {
        using var server = StartServer("NTLM");
        // The inner call returns the challenge. Adding 2 instead of 1 makes every byte wrong, so
        // the server reports failure rather than an error.
        server.ProcessInboundPackage(Answer(server.ProcessInboundPackage(Hello), 2));
        Assert.Equal(SSPIAuthState.AuthFailed, server.State);

        using var other = StartServer("Negotiate");
        // A token without the hello form makes the server throw a plain Exception and leaves it in
        // AuthError.
        Assert.Throws<Exception>(() => other.ProcessInboundPackage(Encoding.ASCII.GetBytes("garbage")));
        Assert.Equal(SSPIAuthState.AuthError, other.State);
    }

    [Fact]
    public void EachConnectionsServerGivesItsCredentialsBack()
    {
        // Runs a hundred full handshakes in a row, each disposed at the end of its iteration, and
        // checks that every one still succeeds.
        for (int i = 0; i < 100; i++)
        {
            using var server = StartServer("Negotiate");
            server.ProcessInboundPackage(Answer(server.ProcessInboundPackage(Hello), 1));
            Assert.Equal(SSPIAuthState.AuthSuccess, server.State);
        }
    }

    [Fact]
    public void UnknownPackageAndEmptyTokenThrow()
    {
        // The package name is checked in the constructor, and the test compares only the message.
        Assert.Equal("Invalid package Kerberos", Assert.Throws<Exception>(() => new SSPIServer("Kerberos")).Message);

        using var server = StartServer("Negotiate");
        // Empty input throws ArgumentException, which Assert.Throws treats as a different exact
        // type from Exception.
        Assert.Throws<ArgumentException>(() => server.ProcessInboundPackage(Array.Empty<byte>()));
    }
}
