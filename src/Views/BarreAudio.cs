/*
 * Builds a play button, seek slider and time readout for one audio item, all driving the single
 * player LecteurAudio.Partage. The button toggles playback for this item's id and url. The slider
 * seeks only while the user drags it, which pointer handlers track in a flag. Rafraichir redraws
 * everything from the player's state. It is subscribed to EtatChange on Loaded and unsubscribed on
 * Unloaded, and it shows a disabled idle state whenever the player is on another item.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using LanmeZa.Services;

namespace LanmeZa.Views;

/// <summary>Barre de lecture audio (bouton + slider + temps) réutilisable.</summary>
public sealed class BarreAudio : UserControl
{
    private readonly string _appelId;
    private readonly string _url;
    private readonly Button _bouton = new();
    private readonly FontIcon _icone = new() { FontSize = 12 };
    private readonly Slider _curseur = new() { Minimum = 0, Maximum = 100, StepFrequency = 1, VerticalAlignment = VerticalAlignment.Center, MinWidth = 120 };
    private readonly TextBlock _minutage = new() { FontSize = 11, VerticalAlignment = VerticalAlignment.Center, FontFamily = new FontFamily("Consolas") };
    /// <summary>
    /// True between pointer press and release or capture loss, so user drags can be told apart from
    /// the Value updates Rafraichir makes.
    /// </summary>
    private bool _deplacementUtilisateur;

    public BarreAudio(FrameworkElement contexte, string appelId, string url, string couleurHex)
    {
        _appelId = appelId;
        _url = url;
        // The accent colour tints the icon and, at 8% alpha, the background.
        var accent = TortadorUI.Hex(couleurHex);
        _icone.Foreground = TortadorUI.Brush(accent);
        _bouton.Content = _icone;
        _bouton.Padding = new Thickness(8, 6, 8, 6);
        // The control keeps no play state of its own; the icon changes only when Rafraichir runs.
        _bouton.Click += (_, _) => LecteurAudio.Partage.Basculer(_appelId, _url);
        _curseur.ValueChanged += (_, e) =>
        {
            // Rafraichir sets Value while the flag is false, so its updates never seek back into
            // the player.
            if (_deplacementUtilisateur) LecteurAudio.Partage.Chercher(e.NewValue);
        };
        // The Slider handles its own pointer events, so these handlers ask for handled ones too.
        _curseur.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => _deplacementUtilisateur = true), true);
        _curseur.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((_, _) => _deplacementUtilisateur = false), true);
        // Also clears the flag when capture is lost without a release, so the slider doesn't stay
        // in seek mode and ignore position updates.
        _curseur.PointerCaptureLost += (_, _) => _deplacementUtilisateur = false;
        _minutage.Foreground = TortadorUI.Brush(ThemePalette.TextSecondary(contexte));

        var grille = new Grid { ColumnSpacing = 10 };
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The button and time take their natural width, and the slider fills the rest.
        Grid.SetColumn(_bouton, 0); Grid.SetColumn(_curseur, 1); Grid.SetColumn(_minutage, 2);
        grille.Children.Add(_bouton); grille.Children.Add(_curseur); grille.Children.Add(_minutage);
        Content = new Border
        {
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(10),
            Background = TortadorUI.Brush(TortadorUI.WithAlpha(accent, 0.08)),
            Child = grille,
        };

        Loaded += (_, _) =>
        {
            // Hands the player this control's DispatcherQueue each time it loads, before
            // subscribing.
            LecteurAudio.Partage.Attacher(DispatcherQueue);
            LecteurAudio.Partage.EtatChange += Rafraichir;
            Rafraichir();
        };
        // Unsubscribing stops the shared player from calling into a removed bar; Loaded subscribes
        // again if the bar returns.
        Unloaded += (_, _) => LecteurAudio.Partage.EtatChange -= Rafraichir;
        // Gives the idle state before the control loads.
        Rafraichir();
    }

    private void Rafraichir()
    {
        var lecteur = LecteurAudio.Partage;
        var estCetteNote = lecteur.AppelEnCours == _appelId;
        _icone.Glyph = estCetteNote && lecteur.EnLecture ? "\uE769" : "\uE768";
        ToolTipService.SetToolTip(_bouton, estCetteNote && lecteur.EnLecture ? "Pause" : "Écouter");

        // When another item or nothing is playing: slider at 0 of 100, disabled, "0:00".
        if (!estCetteNote)
        {
            _curseur.Maximum = 100;
            _curseur.Value = 0;
            _curseur.IsEnabled = false;
            _minutage.Text = "0:00";
            return;
        }
        _curseur.IsEnabled = true;
        var duree = lecteur.Duree;
        var position = lecteur.Position;
        // A zero duration leaves Maximum unchanged and shows position only. Position 75 s with
        // duration 200 s sets Maximum 200 and Value 75, and Min keeps a position past the end at
        // 200.
        if (duree > TimeSpan.Zero)
        {
            _curseur.Maximum = duree.TotalSeconds;
            // Skipped while dragging so the thumb isn't pulled away from the pointer.
            if (!_deplacementUtilisateur) _curseur.Value = System.Math.Min(position.TotalSeconds, duree.TotalSeconds);
            _minutage.Text = $"{LecteurAudio.Minutage(position)} / {LecteurAudio.Minutage(duree)}";
        }
        else
        {
            _minutage.Text = LecteurAudio.Minutage(position);
        }
    }
}
