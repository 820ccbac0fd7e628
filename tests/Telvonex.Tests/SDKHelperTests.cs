/*
 * Checks helper services on an in-process engine: the plug-in credential coordinator and its
 * server-info check, the entity tree's navigation path and search tree, and area entity counts.
 * The coordinator test goes through four situations in order: no plug-in role, a running role
 * whose requests get no answer, a handler that answers the server-info request, and the role
 * stopped. The handler is removed in a finally block, so it goes away even when an assertion
 * fails. Each test builds its own engine and its own entity hierarchy.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Requests;
using SDKHelper;
using SDKHelper.RequestManager.ServerInfo;
using SDKHelper.Services;
using SDKHelper.UI.EntityTree.Models;
using SDKHelper.UI.EntityTree.Services;
using Telvonex.ApplicationTracking;
using Xunit;

namespace Telvonex.Tests
{
    public class SDKHelperTests
    {
        [Fact]
        public async Task CredentialCoordinatorValidatesThePluginThroughAServerInfoRequest()
        {
            var engine = new Engine();
            engine.LogOn("localhost", "admin");
            // With no plug-in role on the engine, TryInitialize fails and reports the result as
            // invalid.
            using (var missing = new PluginCredentialCoordinator(engine, TrackerFactory.Instance))
            {
                Assert.False(missing.TryInitialize(out var notInstalled));
                Assert.False(notInstalled.IsValid);
            }

            // A role with the plug-in's subtype in the Running state is what lets TryInitialize
            // succeed below.
            var role = engine.Add(new Role(engine, Guid.NewGuid(), "Accelerator") { SubType = Globals.TelvonexAcceleratorPluginGuid, RunningState = State.Running });
            // A role that doesn't answer: the request times out, which is the server-info fetch's timeout result.
            using (var silent = new PluginCredentialCoordinator(engine, TrackerFactory.Instance))
            {
                Assert.True(silent.TryInitialize(out _));
                Assert.Null(await silent.ServerInfoTask);
            }

            // The handler replies with both prerequisites set, and ValidateServerInfo needs both
            // to report valid.
            Action<ServerInfoRequest, RequestCompletion<ServerInfoResponse>> handler = (request, completion) =>
                completion.SetResponse(new ServerInfoResponse { Reply = new ServerInfoData { AdminToolPluginRunning = true, IsCredentialsSupported = true } });
            engine.RequestManager.AddRequestHandler(handler);
            try
            {
                // The callback runs through WPF's dispatcher, which Mono lacks: the fetch is awaited instead.
                using (var coordinator = new PluginCredentialCoordinator(engine, TrackerFactory.Instance))
                {
                    Assert.True(coordinator.TryInitialize(out _));
                    Assert.True(PluginCredentialCoordinator.ValidateServerInfo(await coordinator.ServerInfoTask).IsValid);
                }

                // Stopping the role makes TryInitialize fail with a non-empty error message, even
                // though the handler would still answer.
                role.RunningState = State.NotRunning;
                using (var stopped = new PluginCredentialCoordinator(engine, TrackerFactory.Instance))
                {
                    Assert.False(stopped.TryInitialize(out var notRunning));
                    Assert.False(string.IsNullOrEmpty(notRunning.ErrorMessage));
                }
            }
            finally
            {
                engine.RequestManager.RemoveRequestHandler(handler);
            }
        }

        [Fact]
        public void ClearingASearchFindsTheSelectionFromTheSystemRootOfTheTree()
        {
            var engine = new Engine();
            // The system configuration entity is the root. The AddChild calls build the chain
            // system, building, floor, camera, which the expected path follows in that order.
            var system = engine.GetEntity(SdkGuids.SystemConfiguration);
            var building = engine.CreateEntity("Building", EntityType.Area);
            var floor = engine.CreateEntity("Floor", EntityType.Area);
            var camera = engine.CreateEntity("Lobby", EntityType.Camera);
            system.AddChild(building);
            building.AddChild(floor);
            floor.AddChild(camera);

            // The tree's only root is the system configuration, so the path to expand starts there.
            Assert.Equal(new[] { system.Guid, building.Guid, floor.Guid, camera.Guid }, new EntityTreeNavigationService(engine).BuildNavigationPath(camera.Guid));
        }

        [Fact]
        public async Task SearchShowsAMatchedCameraInAnUnmatchedAreaOfAMatchedArea()
        {
            var engine = new Engine();
            var system = engine.GetEntity(SdkGuids.SystemConfiguration);
            var campus = engine.CreateEntity("North campus", EntityType.Area);
            var floor = engine.CreateEntity("Floor 2", EntityType.Area);
            // Built through TelvonexCamera, so the camera has its own unit with the manufacturer
            // set.
            var camera = TelvonexCamera(engine, "North door");
            system.AddChild(campus);
            campus.AddChild(floor);
            floor.AddChild(camera);

            // "north" matches the campus and the camera despite the different case, but it does
            // not match "Floor 2".
            var result = await new EntityTreeSearchService(engine).SearchEntitiesAsync("north", CancellationToken.None);
            var root = await new SearchTreeBuilder(engine).BuildSearchTreeStructureAsync(result, CancellationToken.None);

            // The root holds only the campus. The unmatched floor is kept beneath it because it is
            // on the path to the matched camera.
            var campusNode = Assert.Single(root.Children.OfType<EntitySearchTreeNode>());
            var floorNode = Assert.Single(campusNode.Children.OfType<EntitySearchTreeNode>(), node => node.Entity == floor);
            Assert.Contains(floorNode.Children.OfType<EntitySearchTreeNode>(), node => node.Entity == camera);
        }

        [Fact]
        public async Task AreaCountsFollowACameraMovedIntoTheArea()
        {
            var engine = new Engine();
            var area = engine.CreateEntity("Building", EntityType.Area);
            var camera = TelvonexCamera(engine, "Lobby");
            var counting = new EntityCountingService(engine);
            // An empty area counts (0, 0). The second item becomes 1 once the camera is its child.
            Assert.Equal((0, 0), await counting.GetCountsAsync(area));

            area.AddChild(camera);
            // The moved camera's Guid is invalidated before the counts are read again.
            counting.InvalidateEntities(new[] { camera.Guid });
            Assert.Equal((0, 1), await counting.GetCountsAsync(area));
        }

        /// <summary>A camera of its own Telvonex video unit.</summary>
        private static Camera TelvonexCamera(Engine engine, string name)
        {
            // Each call creates a separate unit named after the camera, sets its manufacturer, and
            // links the camera to it by Guid.
            var unit = (VideoUnit)engine.CreateEntity(name + " unit", EntityType.VideoUnit);
            unit.Manufacturer = "Telvonex";
            var camera = (Camera)engine.CreateEntity(name, EntityType.Camera);
            camera.Unit = unit.Guid;
            return camera;
        }

        [Fact]
        public void ServerInfoValidationReportsEachMissingPrerequisite()
        {
            // Null info, a plug-in that isn't running, and unsupported credentials (left at its
            // default) each fail. Only both flags set to true passes.
            Assert.False(PluginCredentialCoordinator.ValidateServerInfo(null).IsValid);
            Assert.False(PluginCredentialCoordinator.ValidateServerInfo(new ServerInfoData { AdminToolPluginRunning = false, IsCredentialsSupported = true }).IsValid);
            Assert.False(PluginCredentialCoordinator.ValidateServerInfo(new ServerInfoData { AdminToolPluginRunning = true }).IsValid);
            Assert.True(PluginCredentialCoordinator.ValidateServerInfo(new ServerInfoData { AdminToolPluginRunning = true, IsCredentialsSupported = true }).IsValid);
        }
    }
}
