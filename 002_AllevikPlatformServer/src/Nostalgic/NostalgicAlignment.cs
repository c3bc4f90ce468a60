/*
 * Three horizontal alignments, all vertically centred, numbered zero to two.
 */
namespace Allevik.Platform.Server.Nostalgic;


internal enum NostalgicAlignment
{
    MiddleLeft = 0,
    MiddleRight = 1,
    MiddleCenter = 2
}
