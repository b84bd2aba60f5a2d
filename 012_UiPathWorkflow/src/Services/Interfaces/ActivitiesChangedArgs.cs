/*
 * Carries the activity types that changed and how, as a NotifyCollectionChangedAction such as Add
 * or Remove; both values are set at construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace UiPath.Workflow.Services.Interfaces
{
    public class ActivitiesChangedArgs
    {
        public ActivitiesChangedArgs(IEnumerable<Type> activities, NotifyCollectionChangedAction action)
        {
            Activities = activities;
            Action = action;
        }

        public IEnumerable<Type> Activities { get; private set; }
        public NotifyCollectionChangedAction Action { get; private set; }
    }

}
