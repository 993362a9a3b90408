using Zalmetix.RTP.Native.Impl;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Zalmetix.RTP.Native
{
#if PUBLICBUILD
    public
#endif
    class MenuLayout
    {
        private string name;
        private byte mId;
        private List<MenuLayoutItem> items;

        #region getters/setters
                
        public byte id
        {
          get { return mId; }
          set { mId = value; }
        }       

        #endregion

        #region public methods

        public MenuLayout(byte id, string name)
        {
            this.id = id;
            this.name = name;
            items = new List<MenuLayoutItem>();
        }

        /// <summary>
        /// Add menu entry to the menu
        /// </summary>
        /// <param name="item">entry to add</param>
        public void AddItem(MenuLayoutItem item)
        {
            items.Add(item);
        }

        /// <summary>
        /// Remove menu entry from the menu
        /// </summary>
        /// <param name="item">entry to remove</param>
        public void RemoveItem(MenuLayoutItem item)
        {
            items.Remove(item);
        }

        /// <summary>
        /// Clears menu 
        /// </summary>
        public void ClearItems()
        {
            items.Clear();
        }

        /// <summary>
        /// Generates byte array from MenuLayout
        /// </summary>
        /// <returns>menu to byte array</returns>
        public byte[] AsArray()
        {
            MemoryStream ms = new MemoryStream();
            ms.WriteByte(id);
            ms.WriteByte((byte)name.Length);
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(name);
            ms.Write(bytes, 0, name.Length);
            ms.WriteByte((byte)items.Count);
            foreach (MenuLayoutItem item in items)
            {
                ms.WriteByte(item.Id);
                ms.WriteByte((byte)item.Name.Length);
                bytes = System.Text.Encoding.ASCII.GetBytes(item.Name);
                ms.Write(bytes, 0, item.Name.Length);
            }
            return ms.ToArray();
        }

        #endregion
    }
}
