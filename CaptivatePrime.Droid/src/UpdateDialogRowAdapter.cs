/*
 * Backs a list dialog in which each learning item gets an update or delete radio choice, and
 * records the choices in per-type ID lists that callers read through the getters. GetView builds
 * each row, marks its current choice and wires the radio group to addToUpdateArray and
 * addToDeleteArray, which move an ID between the update and delete lists of its type. GetView sets
 * the type to course for every row, so only the course lists are filled by the rows built here.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Widget;
using Android.Views;
using Android.Content;

namespace CaptivatePrime.Droid
{
    class UpdateDialogRowAdapter : BaseAdapter
    {
        Activity context;
        List<LoLEntry> data;
        /// <summary>
        /// Static, so it is shared by all instances and replaced by each new adapter's constructor.
        /// </summary>
        static LayoutInflater inflater;
        List<String> updateCourseIDs;
        List<String> updateLPIDs;
        List<String> updateCertificationIDs;
        List<String> deleteCourseIDs;
        List<String> deleteLPIDs;
        List<String> deleteCertificationIDs;

        public override int Count
        {
            get { return data.Count; }
        }


        public override Java.Lang.Object GetItem(int position)
        {
            return null;
        }

        public override long GetItemId(int position)
        {
            return position;
        }


        public UpdateDialogRowAdapter(Activity context, List<LoLEntry> data) : base()
        {
            this.context = context;
            this.data = data;

            inflater = (LayoutInflater)context.GetSystemService(Context.LayoutInflaterService);

            updateCourseIDs = new List<string>();
            updateLPIDs = new List<string>();
            updateCertificationIDs = new List<string>();

            deleteCourseIDs = new List<string>();
            deleteLPIDs = new List<string>();
            deleteCertificationIDs = new List<string>(); 
        }


        /// <summary>
        /// Adds the ID only when it is not already listed for update, then removes it from the
        /// delete list. For example, update [] and delete [c1] become update [c1] and delete []. A
        /// repeated call changes nothing.
        /// </summary>
        void addToUpdateArray(Model.LearningObjectType type, String id)
        {
            if (type == Model.LearningObjectType.course && !updateCourseIDs.Contains(id))
            {
                updateCourseIDs.Add(id);
                if (deleteCourseIDs.Contains(id))
                {
                    deleteCourseIDs.Remove(id);
                }
            }
            else if (type == Model.LearningObjectType.learningProgram && !updateLPIDs.Contains(id))
            {
                updateLPIDs.Add(id);
                if (deleteLPIDs.Contains(id))
                {
                    deleteLPIDs.Remove(id);
                }
            }
            else if (type == Model.LearningObjectType.certification && !updateCertificationIDs.Contains(id))
            {
                updateCertificationIDs.Add(id);
                if (deleteCertificationIDs.Contains(id))
                {
                    deleteCertificationIDs.Remove(id);
                }
            }
        }

        /// <summary>
        /// Takes the ID out of the update list and appends it to the delete list without a
        /// duplicate check. GetView avoids duplicates by checking delete rows before it subscribes,
        /// so showing such a row again fires no handler.
        /// </summary>
        void addToDeleteArray(Model.LearningObjectType type, String id)
        {
            if (type == Model.LearningObjectType.course)
            {
                updateCourseIDs.Remove(id);
                deleteCourseIDs.Add(id);
            }
            else if (type == Model.LearningObjectType.learningProgram)
            {
                updateLPIDs.Remove(id);
                deleteLPIDs.Add(id);
            }
            else if (type == Model.LearningObjectType.certification)
            {
                updateCertificationIDs.Remove(id);
                deleteCertificationIDs.Add(id);
            }
        }


        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View view = convertView;

            try
            {
                // A fresh row is inflated on each call, so the handler added below is the only one
                // on this radio group.
                view = inflater.Inflate(Resource.Layout.update_dialog_list_row, null);

                TextView title = (TextView)view.FindViewById(Resource.Id.title);

                LoLEntry entry = data[position];

                title.Text = entry.Name;
                String id = entry.Id;
                Model.LearningObjectType type = Model.LearningObjectType.course;
                
                RadioGroup radioGroup = (RadioGroup)view.FindViewById(Resource.Id.radioGroup);
                // Clearing before subscribing means the following Checked = true fires the
                // handler, so every shown row not already marked for delete starts counted as an update.
                bool deleting = deleteCourseIDs.Contains(id);
                radioGroup.ClearCheck();
                if (deleting)
                {
                    ((RadioButton)view.FindViewById(Resource.Id.deleteOption)).Checked = true;
                }
                // Worked trace for ID c1: when the row is first shown, the update check adds c1 to
                // updateCourseIDs. Tapping delete moves it to deleteCourseIDs. When the row is
                // shown again, delete is checked before this subscription, so the lists stay
                // update [] and delete [c1].
                radioGroup.CheckedChange += delegate (object s, RadioGroup.CheckedChangeEventArgs e) 
                {
                    int checkedId = e.CheckedId;
                    
                    if (checkedId == Resource.Id.updateOption)
                    {
                        this.addToUpdateArray(type, id);
                    }
                    else if (checkedId == Resource.Id.deleteOption)
                    {
                        this.addToDeleteArray(type, id);
                    }
                };
                if (!deleting)
                {
                    ((RadioButton)view.FindViewById(Resource.Id.updateOption)).Checked = true;
                }

            }
            catch (Java.Lang.Exception e)
            {
                // Only Java exceptions are caught and logged, and the partly built view is still
                // returned. .NET exceptions, such as a failed cast or an out-of-range position,
                // propagate.
                e.PrintStackTrace();
            }

            return view;
        }

        /// <summary>
        /// The getters return the live lists, so later choices in the dialog still change what a
        /// caller holds.
        /// </summary>
        public List<String> getCourseIDsToUpdate()
        {
            return this.updateCourseIDs;
        }

        public List<String> getLPIDsToUpdate()
        {
            return this.updateLPIDs;
        }

        public List<String> getCertificationIDsToUpdate()
        {
            return this.updateCertificationIDs;
        }

        public List<String> getCourseIDsToDelete()
        {
            return this.deleteCourseIDs;
        }

        public List<String> getLPIDsToDelete()
        {
            return this.deleteLPIDs;
        }

        public List<String> getCertificationIDsToDelete()
        {
            return this.deleteCertificationIDs;
        }
    }


}
