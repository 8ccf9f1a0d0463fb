using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PelraNia.GUI.ViewModels
{
    /// <summary>
    /// Backs the delete confirmation for a project. The confirmation is only
    /// valid once the typed input matches the project's exact name.
    /// </summary>
    public sealed partial class DeleteConfirmationViewModel : ObservableObject
    {
        private readonly string _expectedProjectName;

        public string ExpectedProjectName => _expectedProjectName;

        /// <summary>
        /// Ordinal comparison is exact and case-sensitive: "MySite" does not match "mysite", and
        /// trailing spaces fail. A null expected name matches only null input.
        /// </summary>
        public bool IsConfirmationValid =>
            string.Equals(InputProjectName, _expectedProjectName, StringComparison.Ordinal);

        /// <summary>
        /// Starts empty so the check is false until typing begins.
        /// </summary>
        [ObservableProperty]
        private string _inputProjectName = string.Empty;

        public DeleteConfirmationViewModel(string projectName)
        {
            _expectedProjectName = projectName;
        }

        /// <summary>
        /// Raises the change for IsConfirmationValid, which has no backing field, so a binding on
        /// it updates with each keystroke.
        /// </summary>
        partial void OnInputProjectNameChanged(string value)
        {
            // Re-evaluate the derived property whenever the input changes.
            OnPropertyChanged(nameof(IsConfirmationValid));
        }
    }
}
