/*
 * Shows signing identities in a list, lets the user pick one, and reports through ShowPromptAsync
 * whether a choice was made. Rows are built in the same order as the identities, so the list's
 * selected index maps straight back into _identities when OK is pressed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using GaldaLor.Core.Signing;

namespace GaldaLor.App;

public partial class CertificatePickerWindow : Window
{
    public ISigningIdentity? SelectedIdentity { get; private set; }
    private readonly IReadOnlyList<ISigningIdentity> _identities = Array.Empty<ISigningIdentity>();

    public CertificatePickerWindow()
    {
        InitializeComponent();
    }

    public CertificatePickerWindow(IReadOnlyList<ISigningIdentity> identities)
    {
        InitializeComponent();
        _identities = identities;
        var iconSmart = this.FindResource("IconCard") as Geometry;
        var iconFile = this.FindResource("IconDocument") as Geometry;

        var items = new List<CertItem>();
        foreach (var ident in identities)
        {
            // Identities needing a PIN get the card icon and the others get the document icon; the
            // subtitle shows the source and the certificate's NotAfter date.
            items.Add(new CertItem(
                ident.RequiresPin ? iconSmart : iconFile,
                ident.DisplayName,
                $"{ident.Source} · Geçerlilik sonu: {ident.Certificate.NotAfter:dd.MM.yyyy}"));
        }

        CertList.ItemsSource = items;
        if (items.Count > 0) CertList.SelectedIndex = 0;
    }

    public async Task<bool> ShowPromptAsync(Window owner)
    {
        var tcs = new TaskCompletionSource<bool>();
        // Yields true only when OnOk set SelectedIdentity before closing; cancel or any other
        // close yields false.
        Closed += (_, _) => tcs.TrySetResult(SelectedIdentity is not null);
        Show(owner);
        return await tcs.Task;
    }

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        var idx = CertList.SelectedIndex;
        // Rejects index -1, meaning nothing is selected, and indexes beyond the identity list.
        if (idx < 0 || idx >= _identities.Count) return;
        SelectedIdentity = _identities[idx];
        Close(true);
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);
}
