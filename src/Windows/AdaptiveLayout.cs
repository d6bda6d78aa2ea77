/*
 * Computes a scale that fits the fixed 900×640 design into a viewport, and drives a five-step
 * progress indicator from stage notifications. InstallationJourney.Begin must run first to set the
 * mode. Observe then maps each reported stage to a step index and rewrites step states. Each
 * JourneyStep raises PropertyChanged so that bound texts refresh. Message supplies a status line
 * for any stage, including removal stages that have no step.
 */
using System;
using System.Linq;
using System.Windows;

namespace Minetra.Windows;

/// <summary>Fits the fixed wizard canvas into an arbitrarily sized client area.</summary>
readonly record struct AdaptiveSize(double Scale, bool RequiresScrolling);

static class AdaptiveLayout
{
	/// <summary>Visual design size.</summary>
	public const double Width = 900, Height = 640;

	public static AdaptiveSize Fit(Size viewport, double dpiScale)
	{
		// A viewport that is non-finite or has no positive area yields scale 1 with no scrolling.
		if (!double.IsFinite(viewport.Width) || !double.IsFinite(viewport.Height) || viewport.Width <= 0 || viewport.Height <= 0) return new(1, false);
		// A DPI below 1 or a non-finite DPI is treated as 1, so the floor never exceeds 0.92.
		if (!double.IsFinite(dpiScale) || dpiScale < 1) dpiScale = 1;
		// Keeps a 2-unit margin and clamps the scale between 0.92/dpi and 1. Example: a 452×322
		// viewport gives min(0.5,0.5)=0.5. At dpi 1 this is raised to 0.92 and 828>452 forces
		// scrolling. At dpi 2 the floor is 0.46, so 0.5 stands and 450×320 fits.
		double floor = 0.92 / dpiScale, scale = Math.Clamp(Math.Min((viewport.Width - 2) / Width, (viewport.Height - 2) / Height), floor, 1);
		return new(scale, Width * scale > viewport.Width || Height * scale > viewport.Height);
	}
}

/// <summary>Where one step of the journey stands.</summary>
public enum JourneyStepState { Pending, Active, Completed, Failed, NotRun }

/// <summary>Small live presentation state for the guided five-step visual journey.</summary>
public sealed class JourneyStep : System.ComponentModel.INotifyPropertyChanged
{
	private JourneyStepState state;
	public JourneyStep(int number,string label) { Number=number; Label=label; }
	public int Number { get; } public string Label { get; }
	/// <summary>
	/// First and Last hard-code positions 1 and 5, matching the five entries in Steps.
	/// </summary>
	public bool First => Number==1;
	public bool Last => Number==5;
	/// <summary>
	/// A null property name signals that all properties changed, so Symbol, Description and
	/// AccessibleDescription refresh too. It fires even when the value is unchanged.
	/// </summary>
	public JourneyStepState State { get=>state; internal set { state=value; PropertyChanged?.Invoke(this,new(null)); } }
	public string Symbol => State switch {
		JourneyStepState.Completed => "✓",
		JourneyStepState.Failed => "!",
		JourneyStepState.NotRun => "–",
		_ => Number.ToString(),
	};
	public string Description => State switch {
		JourneyStepState.Active => "In corso",
		JourneyStepState.Completed => "Completato",
		JourneyStepState.Failed => "Da controllare",
		JourneyStepState.NotRun => "Non eseguito",
		_ => "In attesa",
	};
	public string AccessibleDescription => Label + ": " + Description;
	public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

sealed class InstallationJourney
{
	public Minetra.Core.Stage CurrentStage { get; private set; }
	public JourneyStep[] Steps { get; } = {
		new(1,"Controlli"), new(2,"Connessione"), new(3,"Driver e coda"), new(4,"Preferenze"), new(5,"Verifica finale")
	};
	private bool verificationOnly;

	public void Begin(bool verifyOnly)
	{
		verificationOnly=verifyOnly;
		CurrentStage=verifyOnly?Minetra.Core.Stage.VerificaFinale:Minetra.Core.Stage.Controlli;
		// In verification-only mode every step becomes NotRun, and then only step 5 is activated,
		// because VerificaFinale maps to index 4.
		foreach(var step in Steps) step.State=verifyOnly?JourneyStepState.NotRun:JourneyStepState.Pending;
		Steps[Index(CurrentStage)].State=JourneyStepState.Active;
	}
	public void Observe(Minetra.Core.Stage stage, Minetra.Core.ErrorCode? error)
	{
		// Stages without an explicit mapping, including Completato and the removal stages, land on
		// index 4.
		CurrentStage=stage;int active=Index(stage);
		// An error marks only the current step as Failed; earlier steps keep their states.
		if(error is not null){Steps[active].State=JourneyStepState.Failed;return;}
		if(stage==Minetra.Core.Stage.Completato){
			// In verification-only mode only the last step becomes Completed, and the rest stay
			// NotRun.
			foreach(var step in Steps.Where(s=>!verificationOnly||s.Last))step.State=JourneyStepState.Completed;
			return;
		}
		// In a full run every step before the active one is marked Completed; for example,
		// Preferenze (index 3) completes steps 1 to 3.
		if(!verificationOnly)for(int i=0;i<active;i++)Steps[i].State=JourneyStepState.Completed;
		Steps[active].State=JourneyStepState.Active;
	}
	/// <summary>
	/// Two stages share index 2, so step 3 stays active across both of them.
	/// </summary>
	private static int Index(Minetra.Core.Stage stage)=>stage switch {
		Minetra.Core.Stage.Controlli => 0,
		Minetra.Core.Stage.Connessione=>1,
		Minetra.Core.Stage.PreparazionePrinter or Minetra.Core.Stage.ConfigurazioneDefault=>2,
		Minetra.Core.Stage.Preferenze=>3,
		_=>4,
	};
	public static string Message(Minetra.Core.Stage stage)=>stage switch {
		Minetra.Core.Stage.Controlli=>"Controllo di Windows e della configurazione esistente…",
		Minetra.Core.Stage.Connessione=>"Verifica della connessione alla stampante…",
		Minetra.Core.Stage.PreparazionePrinter=>"Preparazione del driver, della porta e della coda di stampa…",
		Minetra.Core.Stage.ConfigurazioneDefault=>"Configurazione della coda di stampa…",
		Minetra.Core.Stage.Preferenze=>"Salvataggio di Nome, Job Accounting, stampa privata e bianco e nero…",
		Minetra.Core.Stage.VerificaFinale=>"Rilettura e confronto delle impostazioni salvate…",
		Minetra.Core.Stage.Completato=>"Tutti i controlli locali sono stati superati.",
		Minetra.Core.Stage.Accertamento=>"Controllo degli elementi MINETRA rimovibili: nessuna modifica in questa fase…",
		Minetra.Core.Stage.Rimozione=>"Rimozione degli elementi confermati e verifica delle dipendenze del driver…",
		Minetra.Core.Stage.TerminatoRimozione=>"Procedura di rimozione terminata. Consulta il riepilogo nella scheda Debug.",
		Minetra.Core.Stage.Annullato=>"Disinstallazione annullata: nessuna rimozione eseguita.",
		_=>"Operazione in corso…"
	};
}
