/*
 * Declares SSPIWrapper, a class with only an empty public constructor.
 */
namespace Belveza.Security.SSPI
{
    public class SSPIWrapper
    {
        public SSPIWrapper()
        {
        }
    }

  
}
