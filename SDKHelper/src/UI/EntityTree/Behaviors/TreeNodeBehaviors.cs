/*
 * The three node strategies of the entity tree. An entity node shows an entity: areas (and the
 * system configuration root) list their sub-areas and the cameras of Telvonex units, and the root
 * adds the "Telvonex speakers" and "Other Telvonex devices" virtual nodes for non-camera units; a
 * camera shows its unit's model, MAC address, address and online state. A virtual node lists the
 * entities it was given. The empty node is the lazy-loading sentinel and does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using SDKHelper.Devices;
using SDKHelper.UI.EntityTree.Constants;
using SDKHelper.UI.EntityTree.ViewModels;

namespace SDKHelper.UI.EntityTree.Behaviors
{
    internal sealed class EmptyNodeBehavior : ITreeNodeBehavior
    {
        public static readonly EmptyNodeBehavior Instance = new EmptyNodeBehavior();

        private EmptyNodeBehavior() { }

        public bool IsVirtual => false;
        public Entity Entity => null;
        public int ChildCount => 0;
        public void Update(ITreeNodeContext context) { }
        public void ExpandChildren(ITreeNodeContext context, List<EntityItemVM> entityItems, List<EntityItemVM> virtualNodes) { }
        public void GetChildCounts(ITreeNodeContext context) { }
        public void UpdateOfflineStatus(ITreeNodeContext context, VideoUnit videoUnit) { }
        public bool HasPotentialChildren() => false;
        public VirtualNodeType GetVirtualNodeType(Guid nodeGuid) => VirtualNodeType.None;
    }

    internal sealed class EntityNodeBehavior : ITreeNodeBehavior
    {
        private readonly IEngine engine;

        public EntityNodeBehavior(Entity entity, IEngine engine)
        {
            Entity = entity ?? throw new ArgumentNullException(nameof(entity));
            this.engine = engine;
        }

        public bool IsVirtual => false;
        public Entity Entity { get; }
        public int ChildCount => Entity.HierarchicalChildren?.Count ?? 0;

        private bool IsContainer => Entity.EntityType == EntityType.Area || Entity.EntityType == EntityType.SystemConfiguration;

        public void Update(ITreeNodeContext context)
        {
            context.Name = Entity.Name;
            context.Description = Entity.Description;
            context.HighlightedName = Entity.Name;
            context.Icon = Entity.GetIcon();
            var videoUnit = Entity.GetVideoUnitFromEntity(engine);
            if (videoUnit != null)
            {
                context.Model = videoUnit.Model;
                context.MacAddress = videoUnit.MacAddress;
                context.Address = videoUnit.IPAddress;
                UpdateOfflineStatus(context, videoUnit);
            }
        }

        public void ExpandChildren(ITreeNodeContext context, List<EntityItemVM> entityItems, List<EntityItemVM> virtualNodes)
        {
            if (!IsContainer)
            {
                return;
            }

            var node = (EntityItemVM)context;
            foreach (var child in Entity.HierarchicalChildren.Select(engine.GetEntity).Where(e => e != null))
            {
                var shown = child.EntityType == EntityType.Area
                    ? Entity.EntityType != EntityType.SystemConfiguration || engine.ShouldShowRootArea(child)
                    : child.EntityType == EntityType.Camera && engine.IsTelvonexDevice(child);
                if (shown)
                {
                    entityItems.Add(EntityItemVM.CreateForEntity(engine, context.ViewModel, child, node, context.ClipboardService, context.TreeOperations));
                }
            }

            if (Entity.EntityType != EntityType.SystemConfiguration)
            {
                return;
            }

            var (speakers, otherUnits) = engine.GetTelvonexNonCameraUnits(Entity);
            if (speakers.Count > 0)
            {
                virtualNodes.Add(EntityItemVM.CreateVirtualNode(engine, context.ViewModel, "Telvonex speakers", EntityTreeConstants.TelvonexSpeakersVirtualNodeGuid, speakers, node, context.ClipboardService, context.TreeOperations));
            }
            if (otherUnits.Count > 0)
            {
                virtualNodes.Add(EntityItemVM.CreateVirtualNode(engine, context.ViewModel, "Other Telvonex devices", EntityTreeConstants.TelvonexIODevicesVirtualNodeGuid, otherUnits, node, context.ClipboardService, context.TreeOperations));
            }
        }

        public async void GetChildCounts(ITreeNodeContext context)
        {
            try
            {
                var (areaCount, videoUnitCount) = await context.ViewModel.CountingService.GetCountsAsync(Entity);
                context.ChildAreaCount = areaCount;
                context.ChildVideoUnitCount = videoUnitCount;
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "Failed to count children");
            }
        }

        public void UpdateOfflineStatus(ITreeNodeContext context, VideoUnit videoUnit) => context.IsOffline = !videoUnit.IsOnline;

        public bool HasPotentialChildren() => IsContainer;

        public VirtualNodeType GetVirtualNodeType(Guid nodeGuid) => VirtualNodeType.None;
    }

    internal sealed class VirtualNodeBehavior : ITreeNodeBehavior
    {
        private readonly List<Entity> children;
        private readonly IEngine engine;

        public VirtualNodeBehavior(List<Entity> children, IEngine engine)
        {
            this.children = children;
            this.engine = engine;
        }

        public bool IsVirtual => true;
        public Entity Entity => null;
        public int ChildCount => children.Count;
        public void Update(ITreeNodeContext context) { }

        public void ExpandChildren(ITreeNodeContext context, List<EntityItemVM> entityItems, List<EntityItemVM> virtualNodes)
        {
            var node = (EntityItemVM)context;
            entityItems.AddRange(children.Select(child => EntityItemVM.CreateForEntity(engine, context.ViewModel, child, node, context.ClipboardService, context.TreeOperations)));
        }

        public void GetChildCounts(ITreeNodeContext context)
        {
            context.ChildAreaCount = 0;
            context.ChildVideoUnitCount = children.Count;
        }

        public void UpdateOfflineStatus(ITreeNodeContext context, VideoUnit videoUnit) { }

        public bool HasPotentialChildren() => children.Count > 0;

        public VirtualNodeType GetVirtualNodeType(Guid nodeGuid)
        {
            if (nodeGuid == EntityTreeConstants.TelvonexSpeakersVirtualNodeGuid) return VirtualNodeType.Speaker;
            if (nodeGuid == EntityTreeConstants.TelvonexIODevicesVirtualNodeGuid) return VirtualNodeType.Other;
            return VirtualNodeType.None;
        }
    }
}
