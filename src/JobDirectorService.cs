namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// Holds no members, and nothing in the library uses it.
    /// </summary>
    internal class JobDirectorService
    {
    }
}
