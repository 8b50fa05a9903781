/*
 * AI sheet holding serialized settings for a buff: flow manager, animation, character sheet,
 * modifiers, abilities, effect handle and config, whether an action point is required, and
 * feedback text. It overrides no hooks, so BaseAiSheet's defaults apply. It also keeps one lazily
 * created SAContext.
 */
using Rentetor.ValleLia.Abilities;
using Rentetor.ValleLia.Characteristics;
using Rentetor.ValleLia.Characters;
using Rentetor.ValleLia.Fx;
using Rentetor.ValleLia.SpecialActions;
using Rentetor.ValleLia.TacticMap.Flow;
using UnityEngine;

namespace Rentetor.ValleLia.AI
{
    [CreateAssetMenu(
        fileName = "Supporter",
        menuName = "ValleLia/AI/Sheets/Supporter")]
    public class Supporter : BaseAiSheet
    {
        [SerializeField] private TacticMapFlowManager _flow;
        [SerializeField] private string _buffAnim;
        [SerializeField] private CharacterSheet _oneilSheet;
        [SerializeField] private ModifiersSheet _modifiers;
        [SerializeField] private AbilitiesSheet _abilities;
        [SerializeField] private FxHandle _fx;
        [SerializeField] private FxAnimationEffect.Config _fxConfig;

        [SerializeField] private bool _requireActionPoint = true;
        [SerializeField] private string _feedback = string.Empty;

        /// <summary>
        /// Static, so one context is shared by every Supporter sheet.
        /// </summary>
        private static TacticMap.SAContext _saContext;

        private static TacticMap.SAContext SaContext
        {
            // Created on first access and reused by every later one.
            get => _saContext ?? (_saContext = new TacticMap.SAContext());
        }
    }
}
