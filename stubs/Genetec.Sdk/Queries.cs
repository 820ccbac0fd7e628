// Stand-in for the host SDK (Genetec.Sdk.Queries): entity-configuration reports run against the
// stand-in engine's in-memory directory, one page at a time. It is not the host's SDK.
using System.Data;
using Genetec.Sdk.Entities;

namespace Genetec.Sdk
{
    public enum ReportType { None, Configuration, EntityConfiguration }

    public enum ReportError { None, SomeExtensionFailed, Failed }

    public enum StringSearchMode { Contains, StartsWith, Anywhere }
}

namespace Genetec.Sdk.Workflows
{
    using Genetec.Sdk.Queries;

    public interface IReportManager
    {
        ReportQuery CreateReportQuery(ReportType type);
    }

    public sealed class ReportManager : IReportManager
    {
        private readonly Engine engine;

        internal ReportManager(Engine engine) => this.engine = engine;

        public ReportQuery CreateReportQuery(ReportType type)
        {
            switch (type)
            {
                case ReportType.Configuration:
                case ReportType.EntityConfiguration:
                    return new EntityConfigurationQuery(engine);
                default:
                    // In this stub, only the two configuration report types give a query, and any
                    // other type throws NotSupportedException. The host's report manager creates a
                    // query for each of its many report types.
                    throw new NotSupportedException(type.ToString());
            }
        }
    }
}

namespace Genetec.Sdk.Queries
{
    using Genetec.Sdk.Workflows;

    public class QueryCompletedEventArgs : EventArgs
    {
        public QueryCompletedEventArgs(DataTable data, ReportError error)
        {
            Data = data;
            Error = error;
        }

        public DataTable Data { get; }
        public ReportError Error { get; }
        public bool Success => Error == ReportError.None;
    }

    public abstract class ReportQuery
    {
        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = 1000;

        protected abstract QueryCompletedEventArgs Run();

        public IAsyncResult BeginQuery(AsyncCallback callback, object state)
        {
            // The caller's state comes back as the result's AsyncState, as the host hands it on.
            var task = Task.Factory.StartNew(_ => Run(), state, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
            if (callback != null) task.ContinueWith(t => callback(t));
            return task;
        }

        public QueryCompletedEventArgs EndQuery(IAsyncResult result) => ((Task<QueryCompletedEventArgs>)result).GetAwaiter().GetResult();

        public Task<QueryCompletedEventArgs> QueryAsync() => Task.Run(Run);

        public QueryCompletedEventArgs Query() => Run();
    }

    /// <summary>One row per entity that passes the filters, with its Guid, name and type.</summary>
    public class EntityConfigurationQuery : ReportQuery
    {
        private readonly Engine engine;

        internal EntityConfigurationQuery(Engine engine) => this.engine = engine;

        public EntityTypeCollection EntityTypeFilter { get; } = new EntityTypeCollection();
        public List<Guid> EntityGuids { get; } = new List<Guid>();
        public List<Guid> CustomEntityTypes { get; } = new List<Guid>();
        public string Name { get; set; } = string.Empty;
        public StringSearchMode NameSearchMode { get; set; }
        public bool DownloadAllRelatedData { get; set; }
        public bool StrictResults { get; set; }

        protected override QueryCompletedEventArgs Run()
        {
            var table = new DataTable();
            table.Columns.Add("Guid", typeof(Guid));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("EntityType", typeof(EntityType));
            // This stub filters only by EntityTypeFilter, EntityGuids and Name. CustomEntityTypes,
            // DownloadAllRelatedData and StrictResults are accepted but never read. In the host's
            // query, CustomEntityTypes narrows custom entities to the listed custom types.
            var rows = engine.AllEntities()
                .Where(EntityTypeFilter.Matches)
                .Where(e => EntityGuids.Count == 0 || EntityGuids.Contains(e.Guid))
                .Where(e => string.IsNullOrEmpty(Name) || (NameSearchMode == StringSearchMode.StartsWith ? e.Name.StartsWith(Name, StringComparison.OrdinalIgnoreCase) : e.Name.IndexOf(Name, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(e => e.Name)
                .Skip(PageSize > 0 ? (Page - 1) * PageSize : 0)
                .Take(PageSize > 0 ? PageSize + 1 : int.MaxValue);
            foreach (var entity in rows)
            {
                table.Rows.Add(entity.Guid, entity.Name, entity.EntityType);
            }
            return new QueryCompletedEventArgs(table, ReportError.None);
        }
    }
}
