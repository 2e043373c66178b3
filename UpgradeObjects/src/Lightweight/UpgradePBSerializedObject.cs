using System;

namespace UpgradeObjects.Lightweight
{
    /// <summary>
    /// Base of the lightweight objects: the few members of a backup object that the current
    /// release keeps in a partial backup set's index.
    /// </summary>
    [Serializable]
    public abstract class UpgradePBSerializedObject
    {
        public Guid Id { get; set; }
    }
}
