namespace RevitAddin.Core;

/// <summary>One connector of a run joined to another element: the run's <paramref name="ConnectorIndex"/>, the name of the element at the other end
/// (<paramref name="PeerSourceName"/>) and its connector (<paramref name="PeerConnectorIndex"/>), whether that element is itself a run
/// (<paramref name="PeerIsRun"/>), the decided <paramref name="Kind"/>, and the connector's position <paramref name="AtMeters"/>.</summary>
public sealed record MepRunJoint(int ConnectorIndex, string PeerSourceName, int PeerConnectorIndex, bool PeerIsRun, MepJointKind Kind, PointXYZ AtMeters);
