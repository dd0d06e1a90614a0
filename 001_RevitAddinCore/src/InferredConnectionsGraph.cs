namespace RevitAddin.Core;

/// <summary>
/// Edge semantics from <see cref="InferredConnectionsService.InferredEdgeKind"/>:
/// <see cref="Dependent"/> is distinct because its active wire `.` operator stays source-backed.
/// </summary>
public sealed record InferredConnectionsEdge(string SourceKey, string TargetKey, InferredConnectionsEdgeKind Kind);

/// <summary>
/// One traversal direction in the render contract. Roots on both sides let a root/depth-zero
/// pair arrive with zero controls rather than requiring a later empty sweep.
/// </summary>
public sealed record InferredConnectionsDirectionState(bool On, int Depth);

/// <summary>
/// An inferred neighbor stamped by perimeter hop, never traversal order.
/// The renderer keeps the minimum hop when projection/device suppression duplicates an endpoint.
/// </summary>
public sealed record InferredConnectionsHop(string ElementKey, int Hop);

/// <summary>
/// Graph edge plus hovered-root association: precedent arrows enter the root, dependent arrows leave it.
/// </summary>
public sealed record InferredConnectionsArrow(
	string SourceKey,
	string TargetKey,
	InferredConnectionsEdgeKind Kind,
	InferredConnectionsDirection Direction,
	int RootColorIndex);

/// <param name="Precedents">Depth-stamped upstream elements.</param>
/// <param name="Dependents">Depth-stamped downstream elements.</param>
public sealed record InferredConnectionsRootRender(
	string Key,
	int ColorIndex,
	IReadOnlyList<InferredConnectionsHop> Precedents,
	IReadOnlyList<InferredConnectionsHop> Dependents);

/// <param name="Precedents">Upstream direction state.</param>
/// <param name="Dependents">Downstream direction state.</param>
/// <param name="Roots">Per-root hop stamps and color identities.</param>
/// <param name="Arrows">Renderer-ready edges with direction and root association.</param>
public sealed record InferredConnectionsRender(
	InferredConnectionsDirectionState Precedents,
	InferredConnectionsDirectionState Dependents,
	IReadOnlyList<InferredConnectionsRootRender> Roots,
	IReadOnlyList<InferredConnectionsArrow> Arrows);
