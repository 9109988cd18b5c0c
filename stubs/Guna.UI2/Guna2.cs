// Stand-in for the Guna.UI2.WinForms control library (Guna2* controls), which no package source serves here.
// Each control derives from the nearest WinForms control and adds only the members the forms of 006 set or read.
// The styling members (edges, shadows, states, radii, colours) are only stored; FillColor paints the control's own
// background, so a Transparent BackColor (Guna's outer background) never reaches controls that refuse it.
// Guna2Button draws its Image centred at ImageSize; Guna2HtmlLabel draws a line taller than itself.
// Guna2ToggleSwitch is a working CheckBox, Guna2TextBox a working TextBox with a placeholder text,
// Guna2BorderlessForm lets its borderless form be dragged.
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Guna.UI2.WinForms.Enums;
using Guna.UI2.WinForms.Suite;

namespace Guna.UI2.WinForms.Enums
{
	public enum ShadowMode { Rectangle, Circle }

	public enum TextBoxStyle { Default, Material }
}

namespace Guna.UI2.WinForms.Suite
{
	// Which corners are rounded; the forms only create and assign it.
	public class CustomizableEdges { }

	public class ShadowDecoration
	{
		public CustomizableEdges CustomizableEdges { get; set; } = new CustomizableEdges();
		public ShadowMode Mode { get; set; }
		public Padding Shadow { get; set; }
		public int Depth { get; set; }
	}

	// The Checked/Unchecked/Disabled/Hover/Focused states of all controls, grouped: only stored.
	public class ControlState
	{
		public Color BorderColor { get; set; }
		public Color CustomBorderColor { get; set; }
		public Color FillColor { get; set; }
		public Color ForeColor { get; set; }
		public Color PlaceholderForeColor { get; set; }
		public Color InnerColor { get; set; }
		public Color InnerBorderColor { get; set; }
		public int InnerBorderRadius { get; set; }
		public int BorderThickness { get; set; }
		public Image Image { get; set; }
	}
}

namespace Guna.UI2.WinForms
{
	public class Guna2BorderlessForm : Component
	{
		private Form form;
		private Point dragFrom;

		public Guna2BorderlessForm() { }

		public Guna2BorderlessForm(IContainer container) { container?.Add(this); }

		public Form ContainerControl
		{
			get => form;
			set
			{
				if (form != null) { form.MouseDown -= OnMouseDown; form.MouseMove -= OnMouseMove; }
				form = value;
				if (form != null) { form.MouseDown += OnMouseDown; form.MouseMove += OnMouseMove; }
			}
		}

		public int BorderRadius { get; set; }
		public Color DockIndicatorColor { get; set; }
		public double DockIndicatorTransparencyValue { get; set; }
		public double DragStartTransparencyValue { get; set; }
		public bool TransparentWhileDrag { get; set; }
		public bool ResizeForm { get; set; } = true;

		private void OnMouseDown(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left) dragFrom = e.Location; }

		private void OnMouseMove(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left) form.Location = new Point(form.Left + e.X - dragFrom.X, form.Top + e.Y - dragFrom.Y);
		}
	}

	public class Guna2Button : Button
	{
		private Image image;

		public Guna2Button() { FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; }

		public Color FillColor { get => BackColor; set => BackColor = value; }
		public bool AutoRoundedCorners { get; set; }
		public int BorderRadius { get; set; }
		// Drawn centred at ImageSize, as Guna draws it (Button would draw it at its own size); not drawn while ImageSize is unset.
		public new Image Image { get => image; set { image = value; Invalidate(); } }
		public Size ImageSize { get; set; }
		public CustomizableEdges CustomizableEdges { get; set; } = new CustomizableEdges();
		public ShadowDecoration ShadowDecoration { get; } = new ShadowDecoration();
		public ControlState CheckedState { get; } = new ControlState();
		public ControlState DisabledState { get; } = new ControlState();
		public ControlState HoverState { get; } = new ControlState();

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			if (image != null && !ImageSize.IsEmpty)
				e.Graphics.DrawImage(image, new Rectangle((Width - ImageSize.Width) / 2, (Height - ImageSize.Height) / 2, ImageSize.Width, ImageSize.Height));
		}
	}

	public class Guna2CircleButton : Guna2Button { }

	public class Guna2ComboBox : ComboBox
	{
		private Color backColor;
		private int startIndex = -1;

		// Guna draws its own items; here the list keeps WinForms' drawing, so DrawMode is only stored.
		public new DrawMode DrawMode { get; set; }
		public new Color BackColor { get => backColor; set => backColor = value; }
		public Color FillColor { get => base.BackColor; set { if (value.A == 255) base.BackColor = value; } }
		public HorizontalAlignment TextAlign { get; set; }
		public int StartIndex { get => startIndex; set { startIndex = value; if (value >= 0 && value < Items.Count) SelectedIndex = value; } }
		public bool AutoRoundedCorners { get; set; }
		public int BorderRadius { get; set; }
		public Color BorderColor { get; set; }
		public Color FocusedColor { get; set; }
		public CustomizableEdges CustomizableEdges { get; set; } = new CustomizableEdges();
		public ShadowDecoration ShadowDecoration { get; } = new ShadowDecoration();
		public ControlState DisabledState { get; } = new ControlState();
		public ControlState FocusedState { get; } = new ControlState();
	}

	public class Guna2CustomRadioButton : RadioButton
	{
		public bool UseTransparentBackground { get; set; }
		public ShadowDecoration ShadowDecoration { get; } = new ShadowDecoration();
		public ControlState CheckedState { get; } = new ControlState();
		public ControlState UncheckedState { get; } = new ControlState();
	}

	public class Guna2HtmlLabel : Label
	{
		public ContentAlignment TextAlignment { get => TextAlign; set => TextAlign = value; }

		// Drawn as Label draws it, without Mono's line limit, which drops a line taller than the label (InvalidAlert's
		// 12 pt message in 17 px) where Guna draws it cut at the label's edges.
		protected override void OnPaint(PaintEventArgs e)
		{
			int align = (int)TextAlign;
			using var format = new StringFormat
			{
				Alignment = (align & 0x222) != 0 ? StringAlignment.Center : (align & 0x444) != 0 ? StringAlignment.Far : StringAlignment.Near,
				LineAlignment = align >= 0x100 ? StringAlignment.Far : align >= 0x10 ? StringAlignment.Center : StringAlignment.Near
			};
			using var brush = new SolidBrush(ForeColor);
			e.Graphics.DrawString(Text, Font, brush, ClientRectangle, format);
		}
	}

	public class Guna2Panel : Panel
	{
		public CustomizableEdges CustomizableEdges { get; set; } = new CustomizableEdges();
		public ShadowDecoration ShadowDecoration { get; } = new ShadowDecoration();
	}

	public class Guna2PictureBox : PictureBox
	{
		public Color FillColor { get; set; }
		public float ImageRotate { get; set; }
		public CustomizableEdges CustomizableEdges { get; set; } = new CustomizableEdges();
		public ShadowDecoration ShadowDecoration { get; } = new ShadowDecoration();
	}

	public class Guna2TextBox : TextBox
	{
		private readonly Label placeholder = new Label { Dock = DockStyle.Fill, BackColor = Color.Transparent, Visible = false };
		private Color backColor;

		public Guna2TextBox()
		{
			Controls.Add(placeholder);
			placeholder.Click += (_, _) => Focus();
		}

		public string PlaceholderText { get => placeholder.Text; set { placeholder.Text = value; ShowPlaceholder(); } }
		public Color PlaceholderForeColor { get => placeholder.ForeColor; set => placeholder.ForeColor = value; }
		public string DefaultText { get => Text; set => Text = value; }
		public new Color BackColor { get => backColor; set => backColor = value; }
		public Color FillColor { get => base.BackColor; set { if (value.A == 255) base.BackColor = value; } }
		public TextBoxStyle Style { get; set; }
		public Point TextOffset { get; set; }
		public bool AutoRoundedCorners { get; set; }
		public int BorderRadius { get; set; }
		public int BorderThickness { get; set; }
		public Color BorderColor { get; set; }
		public CustomizableEdges CustomizableEdges { get; set; } = new CustomizableEdges();
		public ShadowDecoration ShadowDecoration { get; } = new ShadowDecoration();
		public ControlState DisabledState { get; } = new ControlState();
		public ControlState FocusedState { get; } = new ControlState();
		public ControlState HoverState { get; } = new ControlState();

		private void ShowPlaceholder() => placeholder.Visible = TextLength == 0 && !Focused && !string.IsNullOrEmpty(placeholder.Text);

		protected override void OnTextChanged(EventArgs e) { ShowPlaceholder(); base.OnTextChanged(e); }
		protected override void OnGotFocus(EventArgs e) { ShowPlaceholder(); base.OnGotFocus(e); }
		protected override void OnLostFocus(EventArgs e) { ShowPlaceholder(); base.OnLostFocus(e); }
	}

	public class Guna2ToggleSwitch : CheckBox
	{
		public CustomizableEdges CustomizableEdges { get; set; } = new CustomizableEdges();
		public ShadowDecoration ShadowDecoration { get; } = new ShadowDecoration();
		public ControlState CheckedState { get; } = new ControlState();
		public ControlState UncheckedState { get; } = new ControlState();
	}
}
