/*
 * Combines several commands into one ICommand. Execute runs every wrapped command in list order,
 * and CanExecute ANDs their answers. A CanExecuteChanged from any wrapped command is raised again
 * as this command's own event. The constructor copies the given list, so later edits to the
 * caller's list have no effect.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace SoldeNia.WPF.Shared.RelayCommand;

public class CompositeCommand : ICommand
{
    private readonly IList<ICommand> Commands;

    /// <summary>
    /// -1 means every command is asked in CanExecute; any other value limits the check to the first
    /// index commands.
    /// </summary>
    private readonly int index;

    public CompositeCommand(IList<ICommand> commands, int index)
    {
        if (commands == null)
        {
            throw new ArgumentNullException("commands");
        }

        Commands = new List<ICommand>(commands);
        foreach (ICommand command in Commands)
        {
            command.CanExecuteChanged += CommandsOnCanExecuteChanged;
        }

        this.index = index;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object parameter)
    {
        var canExecute = true;
        if (index == -1)
        {
            foreach (var command in Commands)
            {
                canExecute &= command.CanExecute(parameter);
            }
        }
        else
        {
            // With three commands and index 2, only commands 0 and 1 are asked. With index 0, true
            // is returned without asking any. An index above the count throws from the list
            // indexer.
            for (var i = 0; i < index; i++)
            {
                canExecute &= Commands[i].CanExecute(parameter);
            }
        }

        return canExecute;
    }

    public void Execute(object? parameter)
    {
        foreach (var command in Commands)
        {
            command.Execute(parameter);
        }
    }

    private void CommandsOnCanExecuteChanged(object? sender, EventArgs eventArgs)
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
