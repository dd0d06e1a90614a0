namespace RevitAddin;

/// <summary>Which binding a <see cref="BindingAssociationFilter"/> follows from its element.</summary>
internal enum ElementIntegrityCapture
{
    /// <summary>Elements bound to a view: those the view owns.</summary>
    ViewBound,
}
