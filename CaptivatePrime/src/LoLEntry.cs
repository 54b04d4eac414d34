/*
 * Represents one entry in a list of learning items: an id, a name, a learning-object type turned
 * into a localized label on every read, and a download icon that starts as the ticked check box.
 */
using System;
using ReactiveUI;
using CaptivatePrime.Resources;
using CaptivatePrime.Model;
using CaptivatePrime.Utils;

namespace CaptivatePrime
{
    public class LoLEntry : ReactiveObject
    {
        #region Fields

        string _id;
        string _name;
        LearningObjectType _type;
        private string _downloadIcon;

        #endregion

        #region Properities
        /// <summary>
        /// Id and Name write their fields directly, so unlike DownloadIcon they raise no
        /// PropertyChanged when set.
        /// </summary>
        public string Id
        {
            get { return _id; }
            set { this._id = value; }
        }

        public string Name
        {
            get { return _name; }
            set { this._name = value; }
        }

        /// <summary>
        /// Read-only and recomputed on each access. course and none map to the Course term, jobAid to JobAids
        /// and certification to Certificaion, and every other type falls to the default branch and
        /// yields the LP term; each label is passed through Helper.Instance.GetTerminology.
        /// </summary>
        public string Type
        {
            get
            {
                switch (_type)
                {
                    case LearningObjectType.course:
                    case LearningObjectType.none:
                        return Helper.Instance.GetTerminology(CaptivatePrime.Resources.Strings.Course);                        
                    case LearningObjectType.jobAid:
                        return Helper.Instance.GetTerminology(CaptivatePrime.Resources.Strings.JobAids);
                       
					case LearningObjectType.certification:
                        return Helper.Instance.GetTerminology(CaptivatePrime.Resources.Strings.Certificaion);					
					default:
						return Helper.Instance.GetTerminology(CaptivatePrime.Resources.Strings.LP);                        
                }
            }
        }

        public string DownloadIcon
        {
            get { return _downloadIcon; }
            set { this.RaiseAndSetIfChanged(ref this._downloadIcon, value); }
        }
        #endregion

        #region Constructors

        public LoLEntry(string id,string name,LearningObjectType type)
        {
            _id = id;
            _name = name;
            _type = type;
            DownloadIcon = Strings.CheckBoxTicked; 
        }

        #endregion
    }
}
