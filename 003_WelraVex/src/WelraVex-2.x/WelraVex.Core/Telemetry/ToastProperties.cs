/*
 * Telemetry properties for a toast: its name and an optional action, plus the base Info entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Utils.Toasts;
using WelraVex.VCS;

namespace WelraVex.Telemetry
{
    internal class ToastProperties : CommonProperties
    {
        private readonly string Action;
        private readonly string Name;

        /// <summary>
        /// Stores the action as the enum value's ToString text.
        /// </summary>
        public ToastProperties(string name, ButtonHelper.Action_Type userAction) : this(name, userAction.ToString())
        {
        }

        /// <summary>
        /// Info starts null because the base constructor gets no argument; a null name or action is
        /// left out of the dictionary.
        /// </summary>
        public ToastProperties(string name, string action = null)
        {
            Name = name;
            Action = action;
        }

        public override IDictionary<string, string> ToDictionary()
        {
            return BuildDictionary(
                    (nameof(Name), Name),
                    (nameof(Action), Action)
                )
                .CombineWith(base.ToDictionary());
        }
    }
}
