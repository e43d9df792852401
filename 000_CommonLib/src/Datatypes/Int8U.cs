namespace CommonLib.Datatypes
{
    /// <summary>
    /// Marks a value of 8 bits that the unit keeps in 8 coils from the item's address on.
    /// </summary>
    public struct Int8U
    {
    }
}
