/*
 * Models one module of a learning object. It combines serialized API fields with properties
 * computed on each read: the locale-matched resource, a display type label, a duration and an
 * image key. It also carries completion, reset, reattempt and upload state that it does not
 * compute. LOResourceGrade's LOResourceInfo setter fills the completion and reset flags.
 * ModuleTime feeds LearningObjectInstance.InstanceTime, and ModuleResource drives ModuleTime and
 * ModuleImage.
 */
#region

using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CaptivatePrime.Resources;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using Newtonsoft.Json;
using ReactiveUI;
using Xamarin.Forms;

#endregion

namespace CaptivatePrime.Model
{
    public class LearningObjectResource : PrimeJsonApiResponseBase
    {
        private string _name;

        [DataMember]
        public string Name
        {
            get => _name;
            set => this.RaiseAndSetIfChanged(ref _name, value);
        }
        private string _resourceType;

        [DataMember]
        public string ResourceType
        {
            get => _resourceType;
            set => this.RaiseAndSetIfChanged(ref _resourceType, value);
        }

        private string _lOResourceType;
        [DataMember]
        public string LOResourceType
        {
            get => _lOResourceType;
            set => this.RaiseAndSetIfChanged(ref _lOResourceType, value);
        }
        private string _description;

        [DataMember]
        public string Description
        {
            get => _description;
            set => this.RaiseAndSetIfChanged(ref _description, value);
        }
        /// <summary>
        /// The locale variants of this module. ModuleResource chooses one of them.
        /// </summary>
        private IList<Resource> _resources;

        [DataMember]
        [JsApiRel("resources")]
        public IList<Resource> Resources
        {
            get => _resources;
            set => this.RaiseAndSetIfChanged(ref _resources, value);
        }
        private bool _submissionEnabled;

        [DataMember]
        public bool SubmissionEnabled
        {
            get => _submissionEnabled;
            set => this.RaiseAndSetIfChanged(ref _submissionEnabled, value);
        }

        private string _submissionUrl;

        [DataMember]
        public string SubmissionUrl
        {
            get => _submissionUrl;
            set => this.RaiseAndSetIfChanged(ref _submissionUrl, value);
        }

        private string _submissionState;

        [DataMember]
        public string SubmissionState
        {
            get => _submissionState;
            set => this.RaiseAndSetIfChanged(ref _submissionState, value);
        }

        /// <summary>
        /// A null or empty list gives null. A single resource is returned whatever its locale.
        /// Otherwise the first resource whose Locale equals GetPreferredLanguage() is returned,
        /// then GetPreferredLanguage with 1, 2 and 3, and Resources[0] if none matches. For
        /// example, with resources fr and en, where only the second preference is "en", the en
        /// resource wins. The search runs again on every read.
        /// </summary>
        [JsonIgnore] public Resource ModuleResource
        {
            get
            {
                if (Resources == null || Resources.Count ==0) return null;

                if (Resources.Count == 1) return Resources[0];

                return Resources.FirstOrDefault(p => p.Locale == Helper.Instance.GetPreferredLanguage()) ??
                Resources.FirstOrDefault(p => p.Locale == Helper.Instance.GetPreferredLanguage(1)) ??
                Resources.FirstOrDefault(p => p.Locale == Helper.Instance.GetPreferredLanguage(2)) ??
                Resources.FirstOrDefault(p => p.Locale == Helper.Instance.GetPreferredLanguage(3)) ?? Resources[0];
            }
        }
        /// <summary>
        /// Four exact, case-sensitive matches map to terminology labels from GetTerminology. Any
        /// other value, including null or empty, is returned unchanged. Elearning is compared
        /// through its Strings resource, while the other three types are literal strings.
        /// </summary>
        [JsonIgnore] public string ModuleType
        {
            get
            {
                if (!string.IsNullOrEmpty(ResourceType))
                {
                    if (ResourceType.Equals(Strings.Elearning))
                        return Helper.Instance.GetTerminology(Strings.SelfPaced);
                    if (ResourceType.Equals("Activity"))
                        return Helper.Instance.GetTerminology(Strings.Activity);
                    if (ResourceType.Equals("Classroom"))
                        return Helper.Instance.GetTerminology(Strings.Classroom);
                    if (ResourceType.Equals("Virtual Classroom"))
                        return Helper.Instance.GetTerminology(Strings.VirtualClassroom);
                }
                return ResourceType;
            }
        }
        /// <summary>
        /// The chosen resource's DesiredDuration, or 0 when there is no resource or no duration.
        /// </summary>
        [JsonIgnore]
        public double ModuleTime => ModuleResource?.DesiredDuration ?? 0;

        
        [JsonIgnore]
        public string ModuleImage {
            get {
                // Starts from the chosen resource's content type, or "generic" when it is missing.
                // SCORM2004, SCORM12, TINCAN and AICC all become "generic". "Adobe Connect" is
                // replaced by the module's ResourceType. Spaces become underscores, so "Adobe
                // Connect" with ResourceType "Virtual Classroom" gives "Virtual_Classroom".
                string value = ModuleResource?.ContentType ?? "generic";
                if (ModuleResource?.ContentType == "SCORM2004" ||
              ModuleResource?.ContentType == "SCORM12" ||
              ModuleResource?.ContentType == "TINCAN" ||
              ModuleResource?.ContentType == "AICC")
                {
            value = "generic";
                }

                if (ModuleResource?.ContentType == "Adobe Connect")
                {
              value = ResourceType;
            }
                value = value.Replace(" ", "_");
                return value;
            }
        }

        /// <summary>
        /// The completion flags are not DataMembers. They are filled from a grade's dates when the
        /// grade's LOResourceInfo is set.
        /// </summary>
        private bool _isCompletedAndSuccessful;
        public bool IsCompletedAndSuccessful
        {
            get => _isCompletedAndSuccessful;
            set => this.RaiseAndSetIfChanged(ref _isCompletedAndSuccessful, value);
        }
        private bool _isCompleted;
        public bool IsCompleted
        {
            get => _isCompleted;
            set => this.RaiseAndSetIfChanged(ref _isCompleted, value);
        }
        private bool _isSuccessFul;
        public bool IsSuccessFul
        {
            get => _isSuccessFul;
            set => this.RaiseAndSetIfChanged(ref _isSuccessFul, value);
        }
        /// <summary>
        /// True when the grade has progress above 0 and has not passed.
        /// </summary>
        private bool _canReset;
        public bool CanReset
        {
            get => _canReset;
            set => this.RaiseAndSetIfChanged(ref _canReset, value);
        }

        /// <summary>
        /// Set from this module's CanReset combined with the grade's own ResetEnabled.
        /// </summary>
        private bool _resetEnabled;
        public bool ResetEnabled
        {
            get => _resetEnabled;
            set => this.RaiseAndSetIfChanged(ref _resetEnabled, value);
        }

        private bool _mandatory;
        [DataMember]
        public bool Mandatory
        {
            get => _mandatory;
            set => this.RaiseAndSetIfChanged(ref _mandatory, value);
        }
        
        private bool _multipleAttemptEnabled;

        [DataMember]
        public bool MultipleAttemptEnabled
        {
            get => _multipleAttemptEnabled;
            set => this.RaiseAndSetIfChanged(ref _multipleAttemptEnabled, value);
        }

        private MultipleAttempt _multipleAttempt;
        [DataMember]
        public MultipleAttempt MultipleAttempt
        {
            get => _multipleAttempt;
            set => this.RaiseAndSetIfChanged(ref _multipleAttempt, value);
        }

        private LearnerAttemptInfo _learnerAttemptInfo;
        [DataMember]
        public LearnerAttemptInfo LearnerAttemptInfo
        {
            get => _learnerAttemptInfo;
            set => this.RaiseAndSetIfChanged(ref _learnerAttemptInfo, value);
        }

        /// <summary>
        /// The reattempt and upload properties below are not DataMembers and nothing in this class
        /// computes them. They keep whatever values callers assign.
        /// </summary>
        private string _reattemptLabel;

        public string ReattemptLabel
        {
            get => _reattemptLabel;
            set => this.RaiseAndSetIfChanged(ref _reattemptLabel, value);
        }
        
        private bool _isReattemptLabelVisible;

        public bool IsReattemptLabelVisible
        {
            get => _isReattemptLabelVisible;
            set => this.RaiseAndSetIfChanged(ref _isReattemptLabelVisible, value);
        }
        
        private bool _isReattemptTextVisible;

        public bool IsReattemptTextVisible
        {
            get => _isReattemptTextVisible;
            set => this.RaiseAndSetIfChanged(ref _isReattemptTextVisible, value);
        }

        private string _reattemptImageSource;

        public string ReattemptImageSource
        {
            get => _reattemptImageSource;
            set => this.RaiseAndSetIfChanged(ref _reattemptImageSource, value);
        }
        
        private Color _reattemptBackgroundColor;

        public Color ReattemptBackgroundColor
        {
            get => _reattemptBackgroundColor;
            set => this.RaiseAndSetIfChanged(ref _reattemptBackgroundColor, value);
        }
        
        private double _reattemptBackgroundHeight;

        public double ReattemptBackgroundHeight
        {
            get => _reattemptBackgroundHeight;
            set => this.RaiseAndSetIfChanged(ref _reattemptBackgroundHeight, value);
        }

        private bool _isUploadVisible;

        public bool IsUploadVisible
        {
            get => _isUploadVisible;
            set => this.RaiseAndSetIfChanged(ref _isUploadVisible, value);
        }
        
        private bool _isUploadEnabled;

        public bool IsUploadEnabled
        {
            get => _isUploadEnabled;
            set => this.RaiseAndSetIfChanged(ref _isUploadEnabled, value);
        }
        
    }
}
