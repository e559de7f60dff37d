// Stand-in for Kelvin's own component (Sons.Ai.Vail.Robby): the link to his actor when he joins the network
// (Attached), what he carries (DropCarriedItems), his order notepad (BuildTactipadUI, shown by OpenTactipad, picked by
// PickOnTactipad), and his orders: a player's pick goes out through ClientSendOrders and reaches him on the host
// through ServerReceiveOrder (a guest's through Bolt, from that guest's player: CoopServerCallbacks).
using System;
using System.Runtime.CompilerServices;
using Sons.Gui;
using TheForest.Utils;
using UnityEngine;

namespace Sons.Ai.Vail
{
    /// <summary>Kelvin: his actor, his notepad and the orders he is given.</summary>
    public class Robby : MonoBehaviour
    {
        /// <summary>The notepad's first page.</summary>
        public const int RootPage = 0;

        /// <summary>His actor (on the same object), found when he attaches.</summary>
        public VailActor _actor;
        /// <summary>His order notepad, made the first time it is built.</summary>
        public TactiPad _tactiPad;
        /// <summary>His own axe in his hand, when shown.</summary>
        public GameObject _axeHeld;
        /// <summary>What he carries in his arms (logs, sticks, stones); a weapon he holds is not among them.</summary>
        public readonly System.Collections.Generic.List<GameObject> _carriedItems = new System.Collections.Generic.List<GameObject>();
        /// <summary>The last order he was given, its sub-order, who gave it and whether from a guest.</summary>
        public OrderType _currentOrder;
        public int _currentSubOrder;
        public Transform _orderAsker;
        public bool _orderFromGuest;

        /// <summary>The game's order numbers: one plain order of the game's own; the plug-in adds its own by number (64 fight, 65 hand back, 66).</summary>
        public enum OrderType
        {
            /// <summary>Follow the player.</summary>
            FollowMe = 1,
        }

        /// <summary>His network entity is attached (he came into the world): his actor is found.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Attached()
        {
            _actor = GetComponent<VailActor>();
        }

        /// <summary>Builds his notepad anew: every page emptied, then the game's own order on the first page.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildTactipadUI()
        {
            if (_tactiPad == null) _tactiPad = gameObject.AddComponent<TactiPad>();
            _tactiPad.Clear();
            _tactiPad.AddMenuItem(RootPage, (int)OrderType.FollowMe, "Follow me", -1);
        }

        /// <summary>He puts down what he carries, at his feet.</summary>
        public void DropCarriedItems()
        {
            foreach (GameObject item in _carriedItems)
            {
                if (item == null) continue;
                item.transform.SetParent(null, true);
                item.transform.position = transform.position + transform.forward * 0.5f;
                Console.WriteLine($"[world] {name} puts down the {item.name}");
            }
            _carriedItems.Clear();
        }

        /// <summary>The player opens his notepad: it is built and its first page shown.</summary>
        public void OpenTactipad()
        {
            BuildTactipadUI();
            _tactiPad.Show(RootPage);
        }

        /// <summary>
        /// The player picks a line: one that opens a page shows it; any other is the order. A line of the first page is
        /// its own order; a line of another page is that page's order (a page shares its number with the line that
        /// opens it) with the line as sub-order.
        /// </summary>
        public void PickOnTactipad(int page, int order)
        {
            // A line that opens a page, or one the page does not have, gives no order.
            if (_tactiPad == null || _tactiPad.Select(page, order) >= 0 || _tactiPad.GetSelection(page) != order) return;
            if (page == RootPage) ClientSendOrders((OrderType)order, 0);
            else ClientSendOrders((OrderType)page, order);
        }

        /// <summary>The player's order goes out: on the host (or alone) it reaches Kelvin at once; a guest's goes to the host.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClientSendOrders(OrderType orderType, int subOrderType)
        {
            if (BoltNetwork.isClient)
            {
                BoltNetwork.SendToServer($"order {GetComponent<BoltEntity>().networkId.PackedValue} {(int)orderType} {subOrderType}");
                Console.WriteLine($"[bolt] order {(int)orderType}/{subOrderType} for {name} sent to the host");
                return;
            }
            ServerReceiveOrder(orderType, subOrderType, LocalPlayer.Transform, false);
        }

        /// <summary>On the host: an order reaches Kelvin, from the player <paramref name="asker"/> (a guest's when <paramref name="fromGuest"/>); he takes it on.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ServerReceiveOrder(OrderType orderType, int subOrderType, Transform asker, bool fromGuest)
        {
            _currentOrder = orderType;
            _currentSubOrder = subOrderType;
            _orderAsker = asker;
            _orderFromGuest = fromGuest;
            Console.WriteLine($"[world] {name} takes order {(int)orderType}/{subOrderType}{(fromGuest ? " from a guest" : "")}");
        }
    }
}
