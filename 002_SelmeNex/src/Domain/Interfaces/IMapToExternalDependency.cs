namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// Marks a type whose shape is fixed by something outside the app, such as a file or a server.
    /// </summary>
    public interface IMapToExternalDependency
    {
    }
}
