using Allevik.UblPorts;

namespace Allevik.DispatchUblPort {
 /// <summary>The İrsaliye print (matbu) document the designer previews (UblMatbuPort).</summary>
 public sealed class MatbuPort : UblMatbuPort<SnapshotData> { }
 public sealed class SnapshotData : MatbuPort.MatbuBelge { }
 public sealed class SnapshotContext : UblSnapshotContext<SnapshotData> { }
 public sealed class MatbuRenderer : UblMatbuRenderer<MatbuPort.MatbuBelge> { }
}
