/*
 * Holds a search hit from the JSON API: a learning object's kind, name, image, deadline and
 * progress text, with the full learning object attached through the "model" relationship. The
 * constructor turns the ProgressPercent text into a fractional Progress value through a ReactiveUI
 * pipeline. The job aid properties derive an icon and a visibility flag from the kind, the
 * attached object's enrollment and the offline flag. Every settable property notifies bindings
 * through RaiseAndSetIfChanged.
 */
using System;
using System.Globalization;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using ReactiveUI;
using System.Reactive.Concurrency;

using Xamarin.Forms;



namespace CaptivatePrime.Model
{

    /// <summary>
    /// Kinds of learning object a search hit can be; ModelSubType holds one, and TileColor passes
    /// its name to the color helper.
    /// </summary>
    public enum LearningObjectType
    {
        course,
        learningProgram,
        certification,
        jobAid,
        none,
        sp // a kind the home's recently viewed strip leaves out, as it does jobAid and none
    }

    public class SearchObject : PrimeJsonApiResponseBase
    {


        LearningObjectType _modelSubType;

        LearningObject _learningObjectInfo;

        string _progressPercent;

        string _imageUrl;

        string _name;

        string _completionDeadline;

        bool _isAvailableOffline;

        /// <summary>
        /// Backs Progress, which stays at 0 until the first non-null ProgressPercent arrives.
        /// </summary>
        ObservableAsPropertyHelper<double> _progress;

        public SearchObject()
        {
            // Null text is dropped, so Progress keeps its last value; empty text gives 0.
            _progress = this.WhenAnyValue(x => x.ProgressPercent)
                            .Where(x => (x != null))
                            .Select((x) =>
                            {
                                if (!String.IsNullOrEmpty(x))
                                {
                                    double i;
                                    // If parsing fails, i stays 0, so unparsable text shows as 0
                                    // progress. Parsing uses the invariant culture.
                                    double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out i);
                                    // Turns a percent into a fraction, e.g. "42.5" gives 42.5 /
                                    // 100 = 0.425.
                                    return i / 100;
                                }
                                else
                                    return 0;
                            })
                            .ToProperty(this,
                                x => x.Progress);
        }

        [DataMember]
        public LearningObjectType ModelSubType
        {
            get { return _modelSubType; }
            set { this.RaiseAndSetIfChanged(ref _modelSubType, value); }
        }

        [DataMember, JsApiRel("model")]
        public LearningObject LearningObjectInfo
        {
            get { return _learningObjectInfo; }
            set { this.RaiseAndSetIfChanged(ref _learningObjectInfo, value); }
        }

        [DataMember]
        public string ProgressPercent
        {
            get { return _progressPercent; }
            set { this.RaiseAndSetIfChanged(ref _progressPercent, value); }
        }

        [DataMember]
        public string ImageUrl
        {
            get { return _imageUrl; }
            set { this.RaiseAndSetIfChanged(ref _imageUrl, value); }
        }

        [DataMember]
        public string Name
        {
            get { return _name; }
            set { this.RaiseAndSetIfChanged(ref _name, value); }
        }

        [DataMember]
        public string CompletionDeadline
        {
            get { return _completionDeadline; }
            set { this.RaiseAndSetIfChanged(ref _completionDeadline, value); }

        }

        public bool IsAvailableOffline
        {
            get { return _isAvailableOffline; }
            set { this.RaiseAndSetIfChanged(ref _isAvailableOffline, value); }
        }

        /// <summary>
        /// Recomputed by the helper on each read from the image URL, the kind's name and Id.
        /// </summary>
        public Xamarin.Forms.Color TileColor
        {
            get { return Helper.Instance.GetTileColor(ImageUrl, ModelSubType.ToString(), Id); }
        }

        /// <summary>
        /// For a job aid, gives the remove icon when the attached object has an enrollment and the
        /// add icon otherwise; other kinds get null. Reading it for a job aid needs
        /// LearningObjectInfo to be set.
        /// </summary>
        public string JobAidIcon
        {
            get
            {
                if (ModelSubType == LearningObjectType.jobAid)
                {
                    if (this.LearningObjectInfo.EnrolledLO != null)
                    {
                        return "removeJobAid.png";
                    }
                    else
                    {
                        return "addJobAid.png";
                    }
                }
                return null;
            }
        }

        public bool IsJobAid
        {
            get
            {
                return ModelSubType == LearningObjectType.jobAid ? true : false;
            }
        }

        /// <summary>
        /// True only for an enrolled job aid that is not available offline; because &amp;&amp;
        /// stops early, LearningObjectInfo is read only for job aids.
        /// </summary>
        public bool JobAidVisible
        {
            get
            {
                return this.IsJobAid && this.LearningObjectInfo.EnrolledLO != null && !this.IsAvailableOffline;
            }
        }

        /// <summary>
        /// Reads the pipeline's latest value, e.g. "100" gives 1.
        /// </summary>
        public double Progress
        {
            get { return _progress.Value; }
        }

    }
}
