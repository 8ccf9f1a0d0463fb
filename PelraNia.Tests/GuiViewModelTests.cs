/*
 * Tests two GUI view models without any UI. The new-project dialog must reject blank names, names
 * already taken regardless of case, and names with quotes, tabs or slashes, leaving Result null.
 * It must give a ProjectDraft once a valid name is set. The alias dialog's Result must list an
 * added entry, then a removed one marked Remove.
 */
using PelraNia.Communication.Enums;
using PelraNia.Communication.Models;
using PelraNia.GUI.ViewModels;
using Xunit;

namespace PelraNia.Tests;

public class GuiViewModelTests
{
    [Fact]
    public void NewProjectDialog_RefusesBadOrTakenNames_AndGivesTheDraft()
    {
        var vm = new NewProjectDialogViewModel(["Shop"], ["8.3", "8.4"]);

        foreach (var name in new[] { "", "  ", "shop", "SHOP", "a\"b", "a'b", "a\tb", "a/b", "a\\b" })
        {
            vm.Name = name;
            // The name is passed as the failure message, so a failing case shows which input let
            // through.
            Assert.False(vm.IsValid, name);
            Assert.Null(vm.Result);
        }

        vm.Name = "blog";
        vm.SelectedPhpVersion = "8.4";
        Assert.True(vm.IsValid);
        Assert.Equal(new ProjectDraft("blog", "8.4"), vm.Result);
    }

    [Fact]
    public void AliasDialog_ResultMarksAddedAndRemovedEntries()
    {
        var existing = new AliasEntry("/shop/public", "public");
        var vm = new AliasManagerDialogViewModel("shop", [existing, new AliasEntry("/shop/admin", "admin")]);

        vm.NewAliasName = "api";
        vm.NewPhysicalPath = "src/api";
        vm.AddCommand.Execute(null);
        vm.RemoveCommand.Execute(existing);

        // The untouched "/shop/admin" entry must not appear; only changes are reported, added
        // first.
        Assert.Equal(
            new[] { new AliasEntry("api", "src/api", Actions.Add), existing with { Action = Actions.Remove } },
            vm.Result);
    }
}
