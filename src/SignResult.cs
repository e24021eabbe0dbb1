namespace Belveza.Security;

/// <summary>
/// The result of signing one file with SignTool.
/// </summary>
public class SignResult
{
}
