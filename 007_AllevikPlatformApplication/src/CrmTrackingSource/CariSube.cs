namespace Allevik.Platform.Application.CrmTrackingSource;

public sealed class CariSube
{
}
