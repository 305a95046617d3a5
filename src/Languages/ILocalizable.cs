/*
 * Declares one parameterless method, Localize, that implementing types must provide.
 */
namespace Lorvator.Languages
{
    public interface ILocalizable
    {
        void Localize();
    }
}
