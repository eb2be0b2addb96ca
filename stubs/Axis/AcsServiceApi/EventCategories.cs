// Stand-in for the event-category part of the maker's Axis.Acs.ServiceApi library: the channel and
// the request and reply types the plug-in uses, written from its callers.
using Axis.Acs.ServiceApi.Services.AcsServer.EventCategories;

namespace Axis.Acs.ServiceApi.Services.AcsServer.EventCategories
{
    /// <summary>
    /// The channel of the ACS server's recording event categories.
    /// </summary>
    public interface IRecordingEventCategoryChannel
    {
    }

    public class EventCategory
    {
        public Guid? EventCategoryId { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        /// <summary>
        /// Days to keep recordings of the category; null keeps them as long as the server does.
        /// </summary>
        public int? KeepTime { get; set; }
    }
}

namespace Axis.Acs.ServiceApi.Services.AcsServer.EventCategories.GetEventCategoryRequest.V1
{
    public class GetEventCategoriesRequestV1
    {
    }

    public class GetEventCategoriesReplyV1
    {
        public ReplyStatus ReplyStatus { get; set; } = new();
        public IReadOnlyList<EventCategory> EventCategories { get; set; } = [];
    }
}

namespace Axis.Acs.ServiceApi.Services.AcsServer.EventCategories.CreateEventCategoryRequest.V1
{
    public class CreateEventCategoryRequestV1 : EventCategory
    {
    }

    public class CreateEventCategoryReplyV1
    {
        public ReplyStatus ReplyStatus { get; set; } = new();
    }
}

namespace Axis.Acs.ServiceApi.Services.AcsServer.EventCategories.UpdateEventCategoryRequest.V1
{
    public class UpdateEventCategoryRequestV1 : EventCategory
    {
    }

    public class UpdateEventCategoryReplyV1
    {
        public ReplyStatus ReplyStatus { get; set; } = new();
    }
}

namespace Axis.Acs.ServiceApi.Services.AcsServer.EventCategories.DeleteEventCategoryRequest.V1
{
    public class DeleteEventCategoryRequestV1
    {
        public Guid EventCategoryId { get; set; }
    }

    public class DeleteEventCategoryReplyV1
    {
        public ReplyStatus ReplyStatus { get; set; } = new();
    }
}
