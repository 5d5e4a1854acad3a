/*
 * Acknowledgement callback that takes any number of arguments through one Call method.
 */
namespace SelmeNex.Domain.Services.Application.Remote
{
    public interface IAck
    {
        void Call(params object[] args);
    }
}
