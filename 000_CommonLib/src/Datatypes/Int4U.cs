namespace CommonLib.Datatypes
{
    /// <summary>
    /// Marks a value of 4 bits that the unit keeps in 4 coils from the item's address on.
    /// </summary>
    public struct Int4U
    {
    }
}
