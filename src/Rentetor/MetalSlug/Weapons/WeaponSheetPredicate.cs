/*
 * Base asset for weapon-sheet filters: subclasses implement IsValid, and callers invoke it through
 * Predicate.
 */
using Rentetor.Tools;
using System;

namespace Rentetor.MetalSlug.Weapons
{
    public abstract class WeaponSheetPredicate : RentetorScriptableObject
    {
        protected abstract bool IsValid(WeaponSheet sheet);
        public bool Predicate(WeaponSheet sheet)
            => IsValid(sheet);
    }
}
