using System.Net.NetworkInformation;

namespace ZaltaTra.UploadStates
{
    /// <summary>
    /// Lets a ping be sent to the address given as hostNameOrAddress and its IPStatus returned.
    /// </summary>
    public interface IPing
    {
        IPStatus Send(string hostNameOrAddress);
    }
}
