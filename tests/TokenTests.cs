/*
 * These tests save an APITokenDatabase as JSON in a temporary folder and load it back. They check
 * that verification accepts tokens that have not expired and are not locked, and rejects the rest.
 */
using System;
using System.IO;
using Belveza.Security.Tokens;
using Xunit;

namespace Belveza.Security.Tests;

public class TokenTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, and Dispose deletes it recursively afterwards.
    /// </summary>
    readonly string m_folder = Directory.CreateTempSubdirectory("tokens-").FullName;

    public void Dispose() => Directory.Delete(m_folder, true);

    [Fact]
    public void SavedDatabaseLoadsBackAndVerifiesItsTokens()
    {
        var db = new APITokenDatabase();
        var valid = db.NewToken(DateTime.Now.AddDays(1), "alice");
        // This token has no expiry argument and still verifies after reload.
        var unlimited = db.NewToken();
        // Its expiry is one minute in the past, so verification fails.
        var expired = db.NewToken(DateTime.Now.AddMinutes(-1));
        var locked = db.NewToken();
        locked.Locked = true;
        var fileName = Path.Combine(m_folder, "tokens.json");
        db.Save(fileName);

        var loaded = APITokenDatabase.FromFile(fileName);
        Assert.Equal(fileName, loaded.FileName);
        Assert.True(loaded.VerifyToken(valid.Token));
        Assert.True(loaded.VerifyToken(unlimited.Token));
        Assert.False(loaded.VerifyToken(expired.Token));
        Assert.False(loaded.VerifyToken(locked.Token));
        Assert.False(loaded.VerifyToken("unknown"));
        Assert.Equal("alice", loaded.GetToken(valid.Token).UserName);
        Assert.Null(loaded.GetToken("unknown"));

        using var stream = File.OpenRead(fileName);
        // Loading from a stream must give the same JSON as the database that was saved.
        Assert.Equal(db.ToJson(), APITokenDatabase.FromStream(stream).ToJson());
    }

    [Fact]
    public void SaveWithoutFileNameThrows()
    {
        // A fresh database has no file name, so the parameterless Save throws.
        Assert.Throws<ArgumentNullException>(() => new APITokenDatabase().Save());
    }
}
