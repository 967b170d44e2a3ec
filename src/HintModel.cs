using System.Collections.Generic;
using UnityEngine;

namespace EasyRoofing
{
    /// <summary>
    /// Contenu d'une fenêtre d'aide : icône, titre, texte, coûts, touches et pied.
    /// </summary>
    internal sealed class HintModel
    {
        internal Sprite Icon;
        internal string Title;
        internal string Info;

        /// <summary>
        /// Costs pair a sprite with a string, Keys pair two strings; both lists start empty and are
        /// never replaced.
        /// </summary>
        internal readonly List<KeyValuePair<Sprite, string>> Costs = new List<KeyValuePair<Sprite, string>>();
        internal readonly List<KeyValuePair<string, string>> Keys = new List<KeyValuePair<string, string>>();

        internal string Footer;
    }
}
