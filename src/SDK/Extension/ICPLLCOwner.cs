namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The host-side owner of SDK devices and their lists; the host hands it in.
    /// </summary>
    public interface ICPLLCOwner
    {
    }
}
