namespace CECommon
{
    /// <summary>
    /// How stored (copied) items are pasted. Three behaviours; the other names are the same values
    /// under the naming each settings class uses.
    /// </summary>
    public enum RulePasteLogic
    {
        /// <summary>Add the stored item if it is new, do not overwrite an existing one.</summary>
        Append = 0,
        PasteMissing = Append,
        StoreIfNew = Append,
        InclusiveDuplicate = Append,

        /// <summary>Always add the stored item (as a new one).</summary>
        AppendNonzonal = 1,
        Paste = AppendNonzonal,
        StoreAlways = AppendNonzonal,
        InventiveDuplicate = AppendNonzonal,

        /// <summary>Replace the existing item by the stored one; references stay unchanged.</summary>
        Replace = 2,
        Overwrite = Replace
    }
}
