namespace Viewer_D2.Models
{
    // Payload headers of the sensor's data packets
    public enum PACKET_TYPE_Const : byte
    {
        DISTANCE_INFO_PACKET = 1,
        DISTANCE_SELECTIVE_PACKET = 8,
        DISTANCE_AMPLITUDE_INFO_PACKET = 136
    }
}
