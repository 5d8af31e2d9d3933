/*
 * Checks how Installer.ResolveTarget picks an install scope and folder. Its inputs are the scope,
 * whether that scope was asked for, a /DIR value, and the running, existing and 1.x installs. The
 * three fixtures share a scope but differ in path, so each assertion shows which one won.
 */
using System;
using System.IO;
using Xunit;

namespace PdfCentral.Setup.Tests;

public class ResolveTargetTests
{
    /// <summary>
    /// All three fixtures are all-users installs, so only their paths tell them apart.
    /// </summary>
    private static readonly (InstallScope, string)? Running = (InstallScope.AllUsers, "/running");
    private static readonly (InstallScope, string)? Existing = (InstallScope.AllUsers, "/existing");
    private static readonly (InstallScope, string)? Legacy = (InstallScope.AllUsers, "/legacy");

    /// <summary>
    /// The current-user default folder as this machine resolves it, expected when nothing usable is
    /// found.
    /// </summary>
    private static string UserDefault =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PDF Central");

    [Fact]
    public void ADirWinsInTheScopeAskedFor() =>
        Assert.Equal((InstallScope.CurrentUser, "/mine"), Installer.ResolveTarget(InstallScope.CurrentUser, true, "/mine", Running, Existing, Legacy));

    [Fact]
    public void WithoutAScopeTheRunningInstallComesBeforeTheExistingOne()
    {
        Assert.Equal(Running, Installer.ResolveTarget(InstallScope.CurrentUser, false, null, Running, Existing, Legacy));
        Assert.Equal(Existing, Installer.ResolveTarget(InstallScope.CurrentUser, false, null, null, Existing, Legacy));
    }

    [Fact]
    public void AScopeAskedForTakesOnlyAnExistingInstallOfItsOwn()
    {
        Assert.Equal(Existing, Installer.ResolveTarget(InstallScope.AllUsers, true, null, Running, Existing, Legacy));
        // With current-user asked for, neither all-users install is taken, so the user default
        // wins.
        Assert.Equal((InstallScope.CurrentUser, UserDefault), Installer.ResolveTarget(InstallScope.CurrentUser, true, null, Running, Existing, Legacy));
    }

    [Fact]
    public void A1xCopyGivesItsScopeOnlyWhenNoneWasAskedFor()
    {
        // Without a scope asked for, a 1.x copy supplies its all-users scope. The folder is still
        // a fresh one named PDF Central, not the copy's own path.
        var target = Installer.ResolveTarget(InstallScope.CurrentUser, false, null, null, null, Legacy);
        Assert.Equal(InstallScope.AllUsers, target.Scope);
        Assert.Equal("PDF Central", Path.GetFileName(target.Dir));
        Assert.NotEqual("/legacy", target.Dir);
        Assert.Equal((InstallScope.CurrentUser, UserDefault), Installer.ResolveTarget(InstallScope.CurrentUser, true, null, null, null, Legacy));
    }
}
