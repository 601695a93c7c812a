/*
 * Lists the machine's local IPv4, IPv6 and link-local IPv6 addresses in a list box. Clicking a row
 * copies that row's bare address to the clipboard and then raises Copied with the copied text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanCast {
    internal sealed class AddressBox : ListBox {
        internal TextHandler Copied;

        internal AddressBox() {
            this.BorderStyle = BorderStyle.FixedSingle;
            this.IntegralHeight = false;
            this.HorizontalScrollbar = true;
            this.Font = new System.Drawing.Font("Microsoft YaHei", 9f);
            // A Click that did not come from the mouse carries no coordinates, so the cursor
            // position is mapped into the box instead. The row under the point is selected before
            // anything is copied.
            this.Click += delegate(object sender, EventArgs e) {
                MouseEventArgs me = e as MouseEventArgs;
                Point p = me != null ? me.Location : this.PointToClient(Cursor.Position);
                int row = this.IndexFromPoint(p);
                if (row < 0 || row >= this.Items.Count) return;
                this.SelectedIndex = row;
                Item it = this.Items[row] as Item;
                // The placeholder row added when no address is found has an empty Value, so
                // clicking it copies nothing and raises no event.
                if (it == null || it.Value.Length == 0) return;
                if (!Copy(it.Value)) return;
                if (this.Copied != null) this.Copied(it.Value);
            };
        }

        internal void LoadLocal() {
            this.Items.Clear();
            Codec.LocalAddrs a = Codec.LocalAddresses();
            for (int i = 0; i < a.V4.Count; i++) {
                this.Items.Add(new Item("IPv4   " + a.V4[i].ToString(), a.V4[i].ToString()));
            }
            for (int i = 0; i < a.V6.Count; i++) {
                this.Items.Add(new Item("IPv6   " + NetUtil.Text(a.V6[i]), NetUtil.Text(a.V6[i])));
            }
            for (int i = 0; i < a.V6Link.Count; i++) {
                this.Items.Add(new Item("IPv6   " + NetUtil.Text(a.V6Link[i]) + "   （链路本地）", NetUtil.Text(a.V6Link[i])));
            }
            if (this.Items.Count == 0) this.Items.Add(new Item("未检测到可用地址", ""));
        }

        /// <summary>
        /// SetText throws while another process holds the clipboard, so it is tried twice with a 40
        /// ms pause between attempts. If both attempts fail this returns false, and Copied is not
        /// raised.
        /// </summary>
        private static bool Copy(string text) {
            for (int i = 0; i < 2; i++) {
                try {
                    Clipboard.SetText(text);
                    return true;
                } catch {
                    System.Threading.Thread.Sleep(40);
                }
            }
            return false;
        }

        /// <summary>
        /// Pairs the shown label with the bare address. ToString returns the label because that is
        /// what the ListBox draws.
        /// </summary>
        private sealed class Item {
            internal readonly string Label;
            internal readonly string Value;
            internal Item(string label, string value) { this.Label = label; this.Value = value; }
            public override string ToString() { return this.Label; }
        }
    }
}
