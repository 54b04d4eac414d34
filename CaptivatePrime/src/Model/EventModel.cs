/*
 * Plain name and description pair whose properties raise no change notifications.
 */
namespace CaptivatePrime.Model
{
    public class EventModel
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
