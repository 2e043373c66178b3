using System;

namespace UpgradeObjects.Internal
{
    /// <summary>
    /// Base of the upgrade copies of backup objects that have a Guid id and can be selected.
    /// </summary>
    [Serializable]
    public abstract class UpgradeInternalPBObject
    {
        public string DisplayName { get; set; }
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool Selected { get; set; }
        public bool SelectedAllowed { get; set; }
    }
}
