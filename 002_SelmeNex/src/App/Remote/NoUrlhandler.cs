/*
 * Implements IUrlRequestHandler with no members of its own, so it adds no URL handling.
 */
using SelmeNex.Domain.Services.Browser;

namespace SelmeNex.App.Remote
{
    public class NoUrlhandler : IUrlRequestHandler
    {
    }
}
