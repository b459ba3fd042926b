/*
 * Keeps one ProfileInfoViewModel per scan head and forwards each incoming profile to the one for
 * the head that produced it. Configure must run before Update, since it rebuilds both the bindable
 * list shown in the view and the ID lookup used for routing.
 */
using System;
using System.Collections.Generic;
using Caliburn.Micro;
using JoeScan.Pinchot;

namespace SensorTester.ViewModels
{
    public class HeadInfoViewModel : PropertyChangedBase
    {
        public IObservableCollection<ProfileInfoViewModel> ProfileInfoViews { get; } =
            new BindableCollection<ProfileInfoViewModel>();
        /// <summary>
        /// Lookup by scan head ID into the same instances held in ProfileInfoViews.
        /// </summary>
        private readonly Dictionary<uint, ProfileInfoViewModel> headToVm = new Dictionary<uint, ProfileInfoViewModel>();

        public HeadInfoViewModel()
        {
        }

        public void Configure(IEnumerable<ScanHead> heads)
        {
            if (heads is null)
            {
                throw new ArgumentNullException(nameof(heads));
            }

            headToVm.Clear();
            ProfileInfoViews.Clear();

            foreach(ScanHead scanHead in heads)
            {
                var profileInfoVm = new ProfileInfoViewModel(scanHead);
                // A repeated ID overwrites the lookup entry, but both view models stay in the
                // list, so only the last one receives updates.
                headToVm[scanHead.ID] = profileInfoVm;
                ProfileInfoViews.Add(profileInfoVm);
            }
        }

        public void Update(Profile profile)
        {
            if (profile is null)
            {
                throw new ArgumentNullException(nameof(profile));
            }

            // A profile from a head not passed to Configure throws KeyNotFoundException from the
            // dictionary indexer.
            headToVm[profile.ScanHeadID].Update(profile);
        }

    }
}
