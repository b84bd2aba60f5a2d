namespace UiPath.Core.Model.Query
{
    /// <summary>
    /// The parameters of a query handler.
    /// </summary>
    public interface IQuery
    {
    }

    /// <summary>
    /// The result of a query handler.
    /// </summary>
    public interface IQueryResult
    {
    }
}
