namespace Allevik.Platform.Application.CrmTrackingSource;

public sealed class ST_TABLO_ZIYARET
{
}
