/*
 * Holds business settings that Program can overwrite from app settings by field name; GetSeries
 * ignores the segment and returns the group id.
 */
namespace Remote.Subscriber
{
    public class BusinessConstant
    {

        public static BusinessConstant Instance = new BusinessConstant();
        public bool OMS_VIRSION_IOB = true;
        public bool RECONNECT_ENABLE = false;
        public bool ISRational = false;

        public string GetSeries(string groupId, int marketSegmentId)
        {
            return groupId;
        }
    }
}
