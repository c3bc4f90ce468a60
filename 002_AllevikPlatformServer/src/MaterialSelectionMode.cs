/*
 * Chooses all materials, only active stock items, or only active services.
 */
namespace Allevik.Platform.Server;

internal enum MaterialSelectionMode
{
    All = 0,
    ActiveStock = 1,
    ActiveService = 2
}
