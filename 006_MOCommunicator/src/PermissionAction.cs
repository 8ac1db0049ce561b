namespace MOCommunicator
{
    /// <summary>
    /// Action to apply to a permission; NoChange leaves it unchanged.
    /// </summary>
    public enum PermissionAction
    {
        Add,
        Remove,
        Update,
        NoChange
    }
}
