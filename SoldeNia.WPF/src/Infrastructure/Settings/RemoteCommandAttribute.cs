using System;

namespace SoldeNia.WPF.Infrastructure.Settings;

[AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
public class RemoteCommandAttribute : Attribute
{        /// <summary>
         /// Remote control command attribute.
         /// </summary>
         /// <param name="prefix">Used to prefix the command.</param>
         /// <param name="ovrride">If this command is duplicated anywhere in the application an exception is thrown unless this flag is set. In this case the existing command is overridden by the new one.</param>
         /// <param name="hidden">If set the command will not be listed in user interface, manually send RE COMMANDS to see log output of all commands including hidden ones.</param>
        public RemoteCommandAttribute(string prefix = "", bool ovrride = false, bool hidden = false, bool classNameRequired = false)
    {
        Prefix = prefix;
        Override = ovrride;
        Hidden = hidden;
        ClassNameRequired = classNameRequired;
    }

    public bool ClassNameRequired { get; }

    public bool Hidden { get; }

    public bool Override { get; }

    public string Prefix { get; }
}
