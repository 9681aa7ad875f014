/*
 * Lists the four weapon kinds with fixed integer values.
 */
namespace Weapons
{
    public enum WeaponType { AK47 = 0, Shotgun = 1, Bomb = 2, RPG = 3 }
}
