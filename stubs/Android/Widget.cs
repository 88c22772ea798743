// Stand-in for the Android host's Android.Views and Android.Widget types: the views that the app's
// layouts hold, lists, menus and toasts, with only the members that src/ calls. The stand-in phone
// (Host.cs) inflates them from the app's resource files and prints what they show.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Host;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        internal readonly List<View> Children = new List<View>();
        internal Android.App.Activity Owner;
        internal string IdName;

        public int Id { get; set; }

        public event EventHandler Click;

        internal View Find(int id)
        {
            if (Id == id && id != 0)
            {
                return this;
            }
            foreach (View child in Children)
            {
                View found = child.Find(id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        internal void PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// What a person sees of this view, or null for a view that shows nothing itself.
        /// </summary>
        internal virtual string Shows => null;

        /// <summary>
        /// Views belong to the main thread; a change that the screen shows is printed.
        /// </summary>
        protected void Changed()
        {
            if (!Phone.IsMainThread)
            {
                throw new InvalidOperationException("Only the original thread that created a view hierarchy can touch its views.");
            }
            if (Owner != null && Owner.Shown)
            {
                Phone.Show("  " + Phone.Describe(this));
            }
        }
    }

    public class ViewGroup : View
    {
    }

    public interface IMenu
    {
        void Add(string title);
    }

    public class MenuInflater : Java.Lang.Object
    {
        public void Inflate(int menuRes, IMenu menu)
        {
            foreach (string title in Phone.MenuItems(menuRes))
            {
                menu.Add(title);
            }
        }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }

    public class Toast : Java.Lang.Object
    {
        string text;

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            // Context and duration are ignored in this stub, while on Android the duration sets
            // how long the toast stays up.
            return new Toast { text = text };
        }

        public void Show()
        {
            Phone.Show("toast: " + text);
        }
    }

    public class TextView : View
    {
        string text = "";

        public string Text
        {
            get { return text; }
            set
            {
                text = value ?? "";
                Changed();
            }
        }

        internal void Load(string value)
        {
            text = value;
        }

        internal override string Shows => "\"" + text.Replace("\n", "\\n") + "\"";
    }

    public class EditText : TextView
    {
    }

    public class Button : TextView
    {
    }

    public class ImageView : View
    {
        internal string Image;

        public void SetImageResource(int resId)
        {
            Image = Phone.Drawable(resId);
            Changed();
        }

        internal override string Shows => Image == null ? "(no image)" : "image " + Image;
    }

    public interface IListAdapter
    {
        int Count { get; }

        View GetView(int position, View convertView, ViewGroup parent);
    }

    /// <summary>
    /// Each row is the item layout inflated, its text view showing the item's text.
    /// </summary>
    public class ArrayAdapter<T> : Java.Lang.Object, IListAdapter
    {
        readonly Context context;
        readonly int resource;
        readonly T[] objects;

        public ArrayAdapter(Context context, int textViewResourceId, T[] objects)
        {
            this.context = context;
            resource = textViewResourceId;
            this.objects = objects;
        }

        public int Count => objects.Length;

        public View GetView(int position, View convertView, ViewGroup parent)
        {
            // This stub always inflates a new row and ignores convertView, whereas Android's
            // ArrayAdapter reuses a row passed in.
            TextView row = (TextView)Phone.Inflate(resource, context as Android.App.Activity);
            row.Load(objects[position]?.ToString());
            return row;
        }
    }

    public class AdapterView : ViewGroup
    {
        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(View view)
            {
                View = view;
            }

            public View View { get; }
        }
    }

    public class ListView : AdapterView
    {
        IListAdapter adapter;

        public ListView(Android.App.Activity owner)
        {
            Owner = owner;
        }

        /// <summary>
        /// Setting this has no effect in this stub, while on Android it lets typing filter the
        /// list.
        /// </summary>
        public bool TextFilterEnabled { get; set; }

        public event EventHandler<ItemClickEventArgs> ItemClick;

        public IListAdapter Adapter
        {
            get { return adapter; }
            set
            {
                adapter = value;
                Children.Clear();
                for (int i = 0; i < (adapter?.Count ?? 0); i++)
                {
                    Children.Add(adapter.GetView(i, null, this));
                }
                Phone.ScreenChanged(Owner);
            }
        }

        internal bool PerformItemClick(int position)
        {
            if (position < 0 || position >= Children.Count)
            {
                return false;
            }
            ItemClick?.Invoke(this, new ItemClickEventArgs(Children[position]));
            return true;
        }
    }
}
