/*
 * Lets core code end the application with an exit code, which defaults to zero.
 */
namespace QuaraLia.Core.Abstractions
{
    public interface IAppLifetime
    {
        void Shutdown(int exitCode = 0);
    }
}
