/*
 * Carries an activity type name with an arbitrary data payload.
 */
namespace CALTETIX.IxlaTro.WebApi
{
    public class ActivityInfo
    {
        public string Type { get; set; }

        public object Data { get; set; }
    }
}
