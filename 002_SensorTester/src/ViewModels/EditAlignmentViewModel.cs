/*
 * Exposes one scan head's alignment (roll, X and Y shift, cable orientation) as bindable
 * properties for an editing screen. Every value is read from the first entry of the head's
 * Alignment collection. Each setter rewrites the whole alignment through SetAlignment, passing the
 * other three current values back unchanged. After a change the view model publishes itself on the
 * event aggregator so subscribers can react, and SetAlignmentAll publishes it with SaveAllRequest
 * raised. ScanHead must be assigned first: the setters dereference it, and assigning it seeds a
 * default alignment when the head has none.
 */
using Caliburn.Micro;
using JoeScan.Pinchot;
using MvvmDialogs;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace SensorTester.ViewModels
{
    public class EditAlignmentViewModel : Screen, IHandle<AutoAlignmentViewModel>
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
        private readonly IEventAggregator eventAggregator;
        private readonly IDialogService dialogService;
        /// <summary>
        /// Backing field for ScanHead; the two Can guards read it directly.
        /// </summary>
        private ScanHead scanHead;

        /// <summary>
        /// Replacing the head raises change notifications for every bound value and both guards, so
        /// the view re-reads them from the new head or shows the getters' fallbacks when it is
        /// null.
        /// </summary>
        public ScanHead ScanHead
        {
            get => scanHead;
            set
            {
                scanHead = value;

                if (scanHead != null)
                {
                    // The getters call Alignment.First(), which throws on an empty collection, so
                    // an empty alignment is filled with zero roll and shifts and CableIsUpstream
                    // before any property is read.
                    if (scanHead.Alignment.Count == 0) //if aligmnet is empty, set default
                    {
                        scanHead.SetAlignment(roll: 0.0, shiftX: 0.0, shiftY: 0.0, ScanHeadOrientation.CableIsUpstream);
                    }
                }

                NotifyOfPropertyChange(() => ShiftX);
                NotifyOfPropertyChange(() => ShiftY);
                NotifyOfPropertyChange(() => Roll);
                NotifyOfPropertyChange(() => Orientation);
                NotifyOfPropertyChange(() => CanSetAlignmentAll);
                NotifyOfPropertyChange(() => CanSetDefault);
            }
        }

        /// <summary>
        /// Static pairs for an orientation picker: each key is the enum value stored on the head
        /// and each value is the text shown for it.
        /// </summary>
        public static ObservableCollection<KeyValuePair<ScanHeadOrientation, string>> OrientationList { get; } = new ObservableCollection<KeyValuePair<ScanHeadOrientation, string>>
        {
            new KeyValuePair<ScanHeadOrientation, string>(ScanHeadOrientation.CableIsUpstream, "Cable Is Upstream"),
            new KeyValuePair<ScanHeadOrientation, string>(ScanHeadOrientation.CableIsDownstream, "Cable Is Downstream"),
        };

        public double ShiftX
        {
            // Falls back to 0.0 when no head is assigned, as the other numeric getters do.
            get => ScanHead?.Alignment.First().Value.ShiftX ?? 0.0;
            set
            {
                // Returns early when the binding writes back the value already on the head, so no
                // SetAlignment call, notification or publish happens for an unchanged value.
                if (value.Equals(ScanHead.Alignment.First().Value.ShiftX))
                {
                    return;
                }

                // A rejected value is reported in a message box rather than thrown; the
                // notification and publish below still run, and since the getter reads the head,
                // the view then shows whatever the head holds.
                try
                {
                    ScanHead.SetAlignment(Roll, value, ShiftY, Orientation);
                }
                catch (Exception e)
                {
                    DisplayAlignmentException(e);
                }

                NotifyOfPropertyChange(() => ShiftX);

                // Publishes this view model itself, not the new value; subscribers read the
                // properties they need from it.
                eventAggregator.PublishOnBackgroundThread(this);
            }
        }

        public double ShiftY
        {
            get => ScanHead?.Alignment.First().Value.ShiftY ?? 0.0;
            set
            {
                if (value.Equals(ScanHead.Alignment.First().Value.ShiftY))
                {
                    return;
                }

                try
                {
                    ScanHead.SetAlignment(Roll, ShiftX, value, Orientation);
                }
                catch (Exception e)
                {
                    DisplayAlignmentException(e);
                }

                NotifyOfPropertyChange(() => ShiftY);
                eventAggregator.PublishOnBackgroundThread(this);
            }
        }

        public double Roll
        {
            get => ScanHead?.Alignment.First().Value.Roll ?? 0.0;
            set
            {
                if (value.Equals(ScanHead.Alignment.First().Value.Roll))
                {
                    return;
                }

                try
                {
                    ScanHead.SetAlignment(value, ShiftX, ShiftY, Orientation);
                }
                catch (Exception e)
                {
                    DisplayAlignmentException(e);
                }

                NotifyOfPropertyChange(() => Roll);
                eventAggregator.PublishOnBackgroundThread(this);
            }
        }

        public ScanHeadOrientation Orientation
        {
            // With no head the orientation reads as CableIsUpstream, matching the default seeded
            // in the ScanHead setter.
            get => ScanHead?.Alignment.First().Value.Orientation ?? ScanHeadOrientation.CableIsUpstream;
            set
            {
                if (value.Equals(ScanHead.Alignment.First().Value.Orientation))
                {
                    return;
                }

                try
                {
                    ScanHead.SetAlignment(Roll, ShiftX, ShiftY, value);
                }
                catch (Exception e)
                {
                    DisplayAlignmentException(e);
                }

                NotifyOfPropertyChange(() => Orientation);
                eventAggregator.PublishOnBackgroundThread(this);
            }
        }

        /// <summary>
        /// By Caliburn.Micro convention this guard enables the SetAlignmentAll action only while a
        /// head is assigned; CanSetDefault does the same for SetDefault.
        /// </summary>
        public bool CanSetAlignmentAll => scanHead != null;

        public bool CanSetDefault => scanHead != null;

        public bool SaveAllRequest { get; private set; }

        public EditAlignmentViewModel(IEventAggregator eventAggregator, IDialogService dialogService)
        {
            this.eventAggregator = eventAggregator;
            this.dialogService = dialogService;
        }

        /// <summary>
        /// Reports a failed SetAlignment: the text names the exception type, the head ID and the
        /// message, is shown in an informational box titled with the type, and is logged at error
        /// level. A head must be assigned, since the text reads its ID.
        /// </summary>
        public void DisplayAlignmentException(Exception e)
        {
            if (e is null)
            {
                throw new ArgumentNullException(nameof(e));
            }

            string text = $"{e.GetType()} caught trying to set alignment on scan head {scanHead.ID}: {e.Message}";
            dialogService.ShowMessageBox(
                this,
                text,
                $"{e.GetType()}",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Log.Error(text);
        }

        /// <summary>
        /// PublishOnCurrentThread delivers to subscribers synchronously, so handlers see
        /// SaveAllRequest as true only during this call; it is false for every background publish
        /// from the setters.
        /// </summary>
        public void SetAlignmentAll()
        {
            SaveAllRequest = true;
            eventAggregator.PublishOnCurrentThread(this);
            SaveAllRequest = false;
        }

        /// <summary>
        /// Restores zero roll and shifts with CableIsUpstream, refreshes the four bound values and
        /// publishes the change as a single edit does.
        /// </summary>
        public void SetDefault()
        {
            ScanHead.SetAlignment(roll: 0.0, shiftX: 0.0, shiftY: 0.0, ScanHeadOrientation.CableIsUpstream);

            NotifyOfPropertyChange(() => ShiftX);
            NotifyOfPropertyChange(() => ShiftY);
            NotifyOfPropertyChange(() => Roll);
            NotifyOfPropertyChange(() => Orientation);

            eventAggregator.PublishOnBackgroundThread(this);
        }

        /// <summary>
        /// Handles the AutoAlignmentViewModel event.
        /// </summary>
        /// <param name="autoAlignmentViewModel">The AutoAlignmentViewModel instance containing the event data.</param>
        public void Handle(AutoAlignmentViewModel autoAlignmentViewModel)
        {
            // Nothing is copied from the message; the four values are re-read from the head, so
            // they show the alignment the head holds when the notification is handled.
            NotifyOfPropertyChange(() => ShiftX);
            NotifyOfPropertyChange(() => ShiftY);
            NotifyOfPropertyChange(() => Roll);
            NotifyOfPropertyChange(() => Orientation);
        }

    }
}
