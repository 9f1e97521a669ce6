using System;

namespace Catalog.Model
{
    /// <summary>
    /// The current status of a Export or Import Tesk item.
    /// </summary>
    [Serializable]
    public class TaskStatus : Entity
    {
        #region Members

        /// <summary>
        /// The enumeration to describe the task status status.
        /// </summary>
        private TaskStatusType? _Status;

        #endregion
        #region Basic properties
        /// <summary>
        /// string for status
        /// </summary>
        protected virtual string Name
        { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// The description for the status. Default is null. Optional.
        /// </summary>
        public string Description
        { get; set; }


        /// <summary>
        /// Gets or sets the task status.
        /// </summary>
        public TaskStatusType Status
        {
            get
            {
                // The enum is built lazily from Name, so a row loaded with only Name set still
                // yields a status; an empty Name falls back to Pending.
                if (_Status == null)
                {
                    if (String.IsNullOrEmpty(Name))
                        SetStatus(TaskStatusType.Pending);
                    else
                        SetStatus((TaskStatusType)Enum.Parse(typeof(TaskStatusType), Name));
                }
                return (TaskStatusType)_Status;
            }
            set
            {
                SetStatus(value);
            }
        }
        // sets the status based on the enumeration type value
        private void SetStatus(TaskStatusType type)
        {
            // Status, Name and Id are kept in step here: Id becomes the enum's integer value, so
            // each status maps to one fixed row.
            _Status = type;
            Name = _Status.ToString();
            ResetId((int)_Status);
        }

        /// <summary>
        /// Returns a (shallow) copy of this TaskStatus
        /// </summary>
        /// <returns>Shallow copy of the TaskStatus</returns>
        public TaskStatus Clone()
        {
            // MemberwiseClone copies _Status too, so the copy keeps the cached enum without
            // reparsing Name.
            return (TaskStatus)MemberwiseClone();
        }

        #endregion

    }


}
