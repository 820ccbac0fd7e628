/*
 * Extension methods for report queries, custom events and the system configuration entity. The two
 * PreFetch methods page an entity-configuration query 10,000 rows at a time and collect the Guid
 * column from each page. The remaining helpers judge a query result, fetch the system
 * configuration, find or create a custom event by name, and raise it. The id returned by
 * CreateUpdateCustomEventAsync is the value TriggerCustomEvent expects as eventID.
 */
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.CustomEvents;
using Genetec.Sdk.Queries;
using Genetec.Sdk.Workflows;

namespace SDKHelper;

public static class SDKExtensions
{
    public static async Task<List<Guid>> PreFetchEntitiesAsync(
        this IReportManager reportManager,
        EntityTypeCollection entityTypes,
        List<Guid>? entityFilter = null)
    {
        var entities = new List<Guid>();

        var pageSize = 10000;
        var entityQuery = (EntityConfigurationQuery)reportManager.CreateReportQuery(ReportType.EntityConfiguration);
        entityQuery.EntityTypeFilter.AddRange(entityTypes);
        entityQuery.DownloadAllRelatedData = true;
        // Unlike the custom-entity variant, StrictResults is off here.
        entityQuery.StrictResults = false;
        entityQuery.Page = 1;
        entityQuery.PageSize = pageSize;
        // A null filter adds no Guids, so only the type filter limits the query.
        entityFilter?.ForEach(x => entityQuery.EntityGuids.Add(x));

        var completed = false;

        while (!completed)
        {
            // FromAsync wraps the Begin/End pair, so awaiting a page does not block the caller's
            // thread.
            var queryResult = await Task.Factory.FromAsync(entityQuery.BeginQuery(null, null), (result) => entityQuery.EndQuery(result));

            var totalCount = queryResult.Data.Rows.Count;
            // Paging stops once a page has no more rows than the page size. For example, 4,200
            // rows are all read and the loop ends. A page with more than 10,000 rows has only its
            // first 10,000 read, and the next page is then requested.
            completed = totalCount <= pageSize;
            var loopCount = completed ? totalCount : pageSize;

            for (var index = 0; index < loopCount; index++)
            {
                var guid = (Guid)queryResult.Data.Rows[index]["Guid"];
                entities.Add(guid);
            }

            entityQuery.Page++;
        }

        return entities;
    }
    public static async Task<List<Guid>> PreFetchCustomEntitiesAsync(
        this IReportManager reportManager,
        Guid customEntityType,
        List<Guid>? entityFilter = null)
    {
        var entities = new List<Guid>();

        var pageSize = 10000;
        var entityQuery = (EntityConfigurationQuery)reportManager.CreateReportQuery(ReportType.EntityConfiguration);
        entityQuery.EntityTypeFilter.Add(EntityType.CustomEntity);
        entityQuery.DownloadAllRelatedData = true;
        entityQuery.StrictResults = true;
        entityQuery.Page = 1;
        entityQuery.PageSize = pageSize;
        // Limits results to entities of the single given custom entity type.
        entityQuery.CustomEntityTypes.Add(customEntityType);
        entityFilter?.ForEach(x => entityQuery.EntityGuids.Add(x));

        var completed = false;

        while (!completed)
        {
            var queryResult = await Task.Factory.FromAsync(entityQuery.BeginQuery(null, null), (result) => entityQuery.EndQuery(result));

            var totalCount = queryResult.Data.Rows.Count;
            completed = totalCount <= pageSize;
            var loopCount = completed ? totalCount : pageSize;

            for (var index = 0; index < loopCount; index++)
            {
                var guid = (Guid)queryResult.Data.Rows[index]["Guid"];
                entities.Add(guid);
            }

            entityQuery.Page++;
        }

        return entities;
    }

    public static bool HasValidData(this QueryCompletedEventArgs queryResult)
    {
        if (queryResult == null)
        {
            return false;
        }

        if (queryResult.Success)
        {
            return true;
        }

        // A failed result is still accepted when only some extension failed and rows came back.
        // Null Data makes the comparison false.
        return queryResult.Error == ReportError.SomeExtensionFailed && queryResult.Data?.Rows.Count > 0;
    }

    public static SystemConfiguration? GetSystemConfig(this IEngine engine)
        => engine.GetEntity(SdkGuids.SystemConfiguration) as SystemConfiguration;

    public static async Task<int> CreateUpdateCustomEventAsync(
        this SystemConfiguration sysConfig, string customEventName, Genetec.Sdk.EntityType type)
    {
        var customEventService = sysConfig.CustomEventService;
        // Matching is by exact, case-sensitive name. The entity type is not compared, so an
        // existing event of another type is returned as is.
        foreach (var customEvent in customEventService.CustomEvents)
        {
            if (customEvent.Name == customEventName)
            {
                return customEvent.Id;
            }
        }

        // not found, create
        ICustomEventBuilder customEventBuilder = customEventService.CreateCustomEventBuilder();
        customEventBuilder.SetName(customEventName);
        customEventBuilder.SetEntityType(type);
        // Submits one built event and returns the id of the first entry added.
        var added = await customEventService.AddAsync(new[] { customEventBuilder.Build() });
        return added[0].Id;
    }

    public static void TriggerCustomEvent(
        this ActionManager actionManager, Guid entityGuid, int eventID, string eventMessage)
    {
        // The cast relies on BuildEvent returning a CustomEventInstance for EventType.CustomEvent.
        Genetec.Sdk.Events.CustomEventInstance customEventInstance =
            (Genetec.Sdk.Events.CustomEventInstance)actionManager.BuildEvent(EventType.CustomEvent, entityGuid);

        // eventID is a custom event id, such as one returned by CreateUpdateCustomEventAsync.
        customEventInstance.Id = new CustomEventId(eventID);
        customEventInstance.Message = eventMessage;

        actionManager.RaiseEvent(customEventInstance);
    }
}
