using System;

namespace CECommon.Interfaces
{
    /// <summary>
    /// Copy/paste of the items an object references: StoreItems keeps them with the object,
    /// UpdateFromStored registers them again when pasted, UnStoreItems releases them.
    /// </summary>
    public interface IItemsCopyPaste
    {
        void StoreItems();

        void UnStoreItems();

        void UpdateFromStored(RulePasteLogic logic);

        bool HasProfileId(Guid id);

        void ReplaceProfileId(Guid oldId, Guid newId);
    }
}
