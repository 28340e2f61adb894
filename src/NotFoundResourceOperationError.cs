namespace DORSANO.Framework.Resources
{
    /// <summary>
    /// A resource operation error reporting that no resource was found.
    /// </summary>
    public class NotFoundResourceOperationError : ResourceOperationError
    {
    }
}
