// Stand-in for the game's screen (Sons.Gui): the HUD's messages and Kelvin's order notepad
// (TactiPad). What the player would see is printed as "[hud] ..." and "[notepad] ..." lines.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Sons.Gui
{
    /// <summary>The HUD: shows short messages.</summary>
    public class HudGui : MonoBehaviour
    {
        /// <summary>The HUD of the running game; null until it wakes.</summary>
        public static HudGui _instance;

        void Awake()
        {
            _instance = this;
        }

        /// <summary>Shows <paramref name="text"/> for <paramref name="duration"/> seconds, with an optional icon.</summary>
        public void DisplayGeneralMessage(string text, float duration, UnityEngine.Object icon)
        {
            Console.WriteLine("[hud] " + text);
        }
    }

    /// <summary>Kelvin's order notepad: pages of menu items; picking an item opens its next page
    /// or is the order.</summary>
    public class TactiPad : MonoBehaviour
    {
        /// <summary>One line of a page.</summary>
        sealed class MenuItem
        {
            /// <summary>Its order number on the page.</summary>
            public int Order;
            /// <summary>What it says.</summary>
            public string Text;
            /// <summary>The page it opens, -1 for none.</summary>
            public int NextPage;
        }

        readonly Dictionary<int, List<MenuItem>> _pages = new Dictionary<int, List<MenuItem>>();
        readonly Dictionary<int, int> _selection = new Dictionary<int, int>();

        /// <summary>Empties every page, for building the notepad anew.</summary>
        public void Clear()
        {
            _pages.Clear();
            _selection.Clear();
        }

        /// <summary>Adds a line to <paramref name="page"/>: its order number, its text, and the page
        /// it opens (-1 for none).</summary>
        public void AddMenuItem(int page, int order, string text, int nextPage)
        {
            if (!_pages.TryGetValue(page, out List<MenuItem> items))
            {
                _pages[page] = items = new List<MenuItem>();
            }

            items.Add(new MenuItem { Order = order, Text = text, NextPage = nextPage });
        }

        /// <summary>The order number picked on <paramref name="page"/>, -1 when none.</summary>
        public int GetSelection(int page) => _selection.TryGetValue(page, out int order) ? order : -1;

        /// <summary>Shows a page as the player sees it: one line per item, "&gt;" where it opens another page.</summary>
        public void Show(int page)
        {
            if (!_pages.TryGetValue(page, out List<MenuItem> items) || items.Count == 0)
            {
                Console.WriteLine($"[notepad] page {page}: (empty)");
                return;
            }

            Console.WriteLine($"[notepad] page {page}:");

            foreach (MenuItem item in items)
            {
                Console.WriteLine($"[notepad]   {item.Order}: {item.Text}{(item.NextPage >= 0 ? " >" : "")}");
            }
        }

        /// <summary>The player picks the line of order number <paramref name="order"/> on
        /// <paramref name="page"/>: it is selected, and the page it opens is shown.</summary>
        /// <returns>The page it opens, -1 for none (also when the page has no such line).</returns>
        public int Select(int page, int order)
        {
            MenuItem picked = _pages.TryGetValue(page, out List<MenuItem> items) ? items.Find(item => item.Order == order) : null;

            if (picked == null)
            {
                Console.WriteLine($"[notepad] page {page} has no line {order}");
                return -1;
            }

            _selection[page] = order;
            Console.WriteLine($"[notepad] picked {picked.Text}");

            if (picked.NextPage >= 0)
            {
                Show(picked.NextPage);
            }

            return picked.NextPage;
        }
    }
}
