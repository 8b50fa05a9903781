using UnityEngine;

namespace Rentetor.ValleLia.Characters
{
    public class CharacterSheet : ScriptableObject
    {
    }
}

namespace Rentetor.ValleLia.Characteristics
{
    /// <summary>
    /// A stat, such as health.
    /// </summary>
    public class Characteristic : ScriptableObject
    {
    }

    public class ModifiersSheet : ScriptableObject
    {
    }
}

namespace Rentetor.ValleLia.Abilities
{
    public class AbilitiesSheet : ScriptableObject
    {
    }
}

namespace Rentetor.ValleLia.LevelBuilding
{
    /// <summary>
    /// What an enemy is spawned from; the key of the AI table.
    /// </summary>
    public class EnemySheet : ScriptableObject
    {
    }
}

namespace Rentetor.ValleLia.Attacks
{
}

namespace Rentetor.ValleLia.SpecialActions
{
}
