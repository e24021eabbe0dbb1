using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Belveza.Security;
using Xunit;

namespace Belveza.Security.Tests;

public class PasswordTests
{
    const string Complex = "@#$%^&*()-_=+[]{}\\|";

    /// <summary>
    /// The class of a character as a mask writes it: a digit, a lower or upper case letter, or '#' for the rest.
    /// </summary>
    static char Kind(char c) => char.IsDigit(c) ? '0' : char.IsLower(c) ? 'a' : char.IsUpper(c) ? 'A' : '#';

    [Fact]
    public void DefaultPasswordHasEightLettersAndDigits()
    {
        var password = PasswordGenerator.NewInstance().Generate();

        Assert.Equal(8, password.Length);
        Assert.All(password, c => Assert.True(char.IsAsciiLetterOrDigit(c), password));
    }

    [Fact]
    public void OptionsChooseTheCharacterClasses()
    {
        var digits = PasswordGenerator.NewInstance().LowerCase(false).UpperCase(false).Numbers().Length(10, 10).Generate();
        Assert.Matches("^[0-9]{10}$", digits);

        var complex = PasswordGenerator.NewInstance().Complex().LowerCase(false).UpperCase(false).Numbers(false).Generate();
        Assert.All(complex, c => Assert.Contains(c, Complex));

        var strong = PasswordGenerator.StrongPassword(40).Generate();
        Assert.Equal(40, strong.Length);
        Assert.All(strong, c => Assert.True(char.IsAsciiLetterOrDigit(c) || Complex.Contains(c), strong));
    }

    [Fact]
    public void MaskGivesOneCharacterOfItsClassPerMaskCharacter()
    {
        Assert.Equal("00Aa##", string.Concat(PasswordGenerator.FromMask("NnAaCc").Generate().Select(Kind)));

        foreach (var mask in new[] { PasswordGenerator.MASK_COMPLEX_SERVER, PasswordGenerator.MASK_SIMPLE_SERVER,
                                     PasswordGenerator.MASK_SIMPLE_THREE_LETTERS, PasswordGenerator.MASK_SIMPLE_FOUR_DIGITS })
        {
            var password = PasswordGenerator.FromMask(mask).Generate();
            Assert.Equal(string.Concat(mask.Select(Kind)), string.Concat(password.Select(Kind)));
        }
    }

    [Fact]
    public void LengthKeepsMinimumOfEightAndMaximumNotBelowMinimum()
    {
        var shortLength = PasswordGenerator.NewInstance().Length(4, 6);
        Assert.Equal(8, shortLength.Minimum);
        Assert.Equal(8, shortLength.Generate().Length);

        Assert.Equal(12, PasswordGenerator.NewInstance().Length(12, 10).Maximum);
        Assert.Equal(20, PasswordGenerator.NewInstance().Length(20).Generate().Length);
        Assert.InRange(PasswordGenerator.NewInstance().Length(10, 12).Generate().Length, 10, 12);
    }

    [Fact]
    public void EncryptedPasswordDecryptsBack()
    {
        var encrypted = Utils.EncryptPassword("pässwörd \"1\"");

        Assert.Matches(@"^\[Encrypted:\[([0-9]{3})+\]\]$", encrypted);
        Assert.True(Utils.IsEncrypted(encrypted));
        Assert.Equal("pässwörd \"1\"", Utils.DecryptPassword(encrypted));

        Assert.False(Utils.IsEncrypted("plain"));
        Assert.False(Utils.IsEncrypted(null));
        Assert.Throws<Exception>(() => Utils.DecryptPassword("plain"));
    }

    [Fact]
    public void EncryptedStreamDecryptsOnlyWithItsPassword()
    {
        var data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("some data ", 1000)));
        var encrypted = DESPasswortCrypt.EncryptStream(new MemoryStream(data), "s3cret");

        Assert.NotEqual(data, encrypted.Take(data.Length));
        Assert.Equal(data, Utils.DecryptStream(new MemoryStream(encrypted), "s3cret"));
        Assert.ThrowsAny<CryptographicException>(() => Utils.DecryptStream(new MemoryStream(encrypted), "wrong"));
    }

    [Fact]
    public void DataArrayEncodesToDigitsAndBack()
    {
        var data = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        var encoded = DESPasswortCrypt.EncodeDataArray(data);

        Assert.Matches("^[0-9]{768}$", encoded);
        Assert.Equal(data, DESPasswortCrypt.DecodeDataArray(encoded));
    }

    [Fact]
    public void HashesMatchKnownDigests()
    {
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Utils.SHA256("abc"));
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Utils.MD5("abc"));
    }
}
