using Rentetor.ValleLia.TacticMap.Attack;
using UnityEngine;

namespace Rentetor.ValleLia.Weapons
{
    /// <summary>
    /// A weapon family.
    /// </summary>
    public class WeaponSystem : ScriptableObject
    {
    }

    public class WeaponSheet : ScriptableObject
    {
        public WeaponSystem System { get; set; }

        /// <summary>
        /// Least and greatest distance to the pivot.
        /// </summary>
        public Vector2Int Range { get; set; }
        public AoEPatron Area { get; set; } = new AoEPatron { offsets = { new Vector2Int(0, 0) } };
        public int Damage { get; set; }
        public int Ammo { get; set; }
        public int Cooldown { get; set; }
    }

    public class WeaponInstance
    {
        public WeaponInstance(WeaponSheet sheet)
        {
            Sheet = sheet;
            CurrentAmmo = sheet.Ammo;
            Cooldown = sheet.Cooldown;
        }

        public WeaponSheet Sheet { get; }
        public int CurrentAmmo { get; set; }

        /// <summary>
        /// Turns left before it can fire again.
        /// </summary>
        public int Cooldown { get; set; }

        public bool CanFire() => CurrentAmmo > 0 && Cooldown == 0;
    }

    public enum EWeaponInstanceFilter
    {
        None
    }
}
