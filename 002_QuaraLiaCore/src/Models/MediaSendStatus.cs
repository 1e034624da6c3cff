namespace QuaraLia.Core.Models;

public enum MediaSendStatus
{
    Idle,
    Uploading,
    Verifying,
    Ready,
    DeliveredDirect,
    Failed
}
