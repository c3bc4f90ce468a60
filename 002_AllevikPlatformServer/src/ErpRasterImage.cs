/*
 * Recognises PNG, JPEG, GIF, BMP and TIFF by their leading signature bytes. It then decodes only
 * the first frame with Magick.NET after checking the pixel count, and can re-encode that frame as
 * JPEG. Unknown signatures and decoder failures both surface as CardRuleException with status 400.
 */
using ImageMagick;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server
{
internal static class ErpRasterImage
{
	internal static (MagickFormat Format, string MimeType) Identify(ReadOnlySpan<byte> bytes) => bytes.StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) ? (MagickFormat.Png, "image/png") : bytes.StartsWith(new byte[] { 255, 216, 255 }) ? (MagickFormat.Jpeg, "image/jpeg") : bytes.StartsWith("GIF87a"u8) || bytes.StartsWith("GIF89a"u8) ? (MagickFormat.Gif, "image/gif") : bytes.StartsWith("BM"u8) ? (MagickFormat.Bmp, "image/bmp") : (bytes.StartsWith("II*\0"u8) || bytes.StartsWith("MM\0*"u8) || bytes.StartsWith("II+\0"u8) || bytes.StartsWith("MM\0+"u8)) ? (MagickFormat.Tiff, "image/png") : throw new CardRuleException("Resim dosyası okunamadı.", 400);
	internal static MagickImage Open(byte[] bytes)
	{
		var (format, _) = Identify(bytes);
		try
		{
			var settings = new MagickReadSettings { Format = format, FrameIndex = 0, FrameCount = 1 };
			// Reads only the image header, so an oversized image is rejected before its pixels are
			// decoded.
			var info = new MagickImageInfo(bytes, settings);
			// Casting to ulong before multiplying avoids overflow; for example, 10000 x 7000 =
			// 70,000,000, which exceeds the limit.
			if ((ulong)info.Width*info.Height > 64_000_000) throw new CardRuleException("Resim önizleme için 64 milyon piksel sınırını aşıyor.", 400);
			return new(bytes, settings);
		}
		catch (MagickException) { throw new CardRuleException("Resim dosyası okunamadı.", 400); }
	}
	/// <summary>
	/// Disposes the decoded image after encoding, so the caller owns only the returned bytes.
	/// </summary>
	internal static byte[] Jpeg(byte[] bytes) { using var image = Open(bytes); return image.ToByteArray(MagickFormat.Jpeg); }
}
}
