namespace VparCore
{
    /// <summary>
    /// String helpers of the maker's core library; frmMain only creates one.
    /// </summary>
    public class VparStr
    {
    }
}
