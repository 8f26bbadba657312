/*
 * A Godot control for editing one line of text. Mouse and key input go to a StringField, which
 * holds the text, caret, selection and scroll, and the control then redraws. Each handled input
 * ends in Changed, which restarts the caret blink when the caret has moved and queues a redraw.
 * The owner can filter typed characters, handle keys the field ignores, and react to edits and to
 * Enter. Drawing splits the text around the selection so the selected part is drawn in black on a
 * white box.
 */
using Godot;
using System;
using OpenSWR.Data;

/// <summary>
/// A single-line name editing control.
/// </summary>
public partial class NameField : Control {
  private readonly StringField _field;
  public Action<string>? TextChanged { get; set; }
  public Action? Submitted { get; set; }
  public Func<InputEventKey, bool>? OtherKey { get; set; }
  public Func<char, bool>? Accept { get; set; }
  public bool Shadow { get; set; } = true;
  private readonly ColorRect _caret = new() {
    MouseFilter = MouseFilterEnum.Ignore,
    Material = new ShaderMaterial { Shader = ZoomOutline.Invert }
  };
  /// <summary>
  /// Blink half-period in milliseconds. Zero keeps the caret always visible while the control has
  /// focus.
  /// </summary>
  private readonly int _blink = StringField.BlinkTime();
  private double _phase;
  /// <summary>
  /// Starts at int.MinValue so the first Changed call sees a new caret position and resets the
  /// blink phase.
  /// </summary>
  private int _caretX = int.MinValue;

  public NameField(Vector2 position, Vector2 size, int font = 14, int limit = 0) {
    Position = position;
    Size = size;
    _field = new(font, (int)size.X, limit);
    FocusMode = FocusModeEnum.All;
    MouseFilter = MouseFilterEnum.Stop;
    ClipContents = true;
    _caret.Size = new(2, size.Y);
    AddChild(_caret);
    FocusEntered += () => { _field.Focus(); Changed(); };
    FocusExited += () => { _field.MouseUp(); QueueRedraw(); };
  }

  public string Text => _field.Text;

  public void SetText(string text) { _field.SetText(text); Changed(); }

  public void Clear() { _field.Clear(); Changed(); }

  public void Type(char c) { _field.Type(c); Changed(); }

  /// <summary>
  /// The phase resets only when the caret moves, so a moved caret is shown solid at once. With a
  /// 500 ms blink, it is visible for 0–499 ms, hidden for 500–999 ms, and so on.
  /// </summary>
  void Changed() {
    if (_field.CaretX != _caretX) {
      var x = _field.CaretX;
      _phase = 0;
      _caretX = x;
    }
    QueueRedraw();
  }

  public override void _Process(double delta) {
    _phase += delta * 1000;
    // _phase counts milliseconds. An even quotient of phase divided by the blink time shows the
    // caret, and an odd one hides it.
    _caret.Visible = HasFocus() && (_blink == 0 || (int)(_phase / _blink) % 2 == 0);
    _caret.Position = new Vector2(_field.CaretX, 0);
  }

  public override void _GuiInput(InputEvent e) {
    switch (e) {
      case InputEventMouseButton m when m.ButtonIndex == MouseButton.Left:
        if (m.Pressed) {
          GrabFocus();
          if (m.DoubleClick)
            _field.DoubleClick();
          else
            _field.MouseDown(m.Position.X);
        }
        else
          _field.MouseUp();
        break;
      case InputEventMouseMotion m:
        _field.MouseMove(m.Position.X, Input.IsMouseButtonPressed(MouseButton.Left));
        break;
      case InputEventKey { Pressed: true } k:
        // A key that Key handles falls through to Changed and AcceptEvent. If OtherKey claims the
        // key, the event is only accepted. Neither case calls Changed.
        if (Key(k)) break;
        if (OtherKey?.Invoke(k) ?? false)
          AcceptEvent();
        return;
      default: return;
    }
    Changed();
    AcceptEvent();
  }

  private bool Key(InputEventKey k) {
    var nav = k.Keycode switch {
      Godot.Key.Left => StringField.Keys.Left,
      Godot.Key.Right => StringField.Keys.Right,
      Godot.Key.Home => StringField.Keys.Home,
      Godot.Key.End => StringField.Keys.End,
      Godot.Key.Backspace => StringField.Keys.Backspace,
      Godot.Key.Delete => StringField.Keys.Delete,
      Godot.Key.Insert => StringField.Keys.Insert,
      _ => (StringField.Keys?)null
    };
    if (nav is { } n) {
      // TextChanged fires only when the field's Key call returns true, but a navigation key counts
      // as handled either way.
      if (_field.Key(n, k.ShiftPressed))
        TextChanged?.Invoke(_field.Text);
      return true;
    }
    if (k.Keycode is Godot.Key.Enter or Godot.Key.KpEnter) {
      Submitted?.Invoke();
      return true;
    }
    // Only code points up to 0xFFFF are typed, because they are cast to char. A null Accept admits
    // every character.
    if (k.Unicode is > 0 and <= 0xFFFF &&
        StringField.Typed((char)k.Unicode, k.CtrlPressed, k.AltPressed) &&
        (Accept?.Invoke((char)k.Unicode) ?? true)) {
      if (_field.Type((char)k.Unicode))
        TextChanged?.Invoke(_field.Text);
      return true;
    }
    return false;
  }

  public override void _Draw() {
    var font = _field.Font;
    var text = _field.Text;
    var s = _field.Scroll;
    var h = Size.Y - 1;
    var all = _field.X(text.Length);
    // With no focus or no selection, the whole text is drawn in one pass.
    if (!HasFocus() || !_field.HasSelection) {
      Draw(0, text, new TextFormat { VCenter = true, SingleLine = true, NoPrefix = true });
      return;
    }
    var (a, b) = _field.Selection;
    var x1 = _field.X(a);
    var x2 = _field.X(b);
    var lh = Assets.LineHeight(font);
    Draw(0, text[..a], new TextFormat { VCenter = true, SingleLine = true, NoPrefix = true });
    // The highlight is centred vertically by half the gap between h and the line height, and
    // shifted left by the scroll offset.
    DrawRect(new(x1 - s, (int)(h - lh) / 2, x2 - x1, lh), Colors.White);
    DrawLog.Fill(this, new(x1 - s, (int)(h - lh) / 2, x2 - x1, lh), Colors.White);
    Assets.DrawText(this, new(x1 - s, 0, x2 - x1, h), text[a..b], font,
      Colors.Black, new TextFormat { VCenter = true, SingleLine = true, NoClip = true, NoPrefix = true });
    Draw(x2, text[b..], TextFormat.Row);

    void Draw(float x, string part, TextFormat format) {
      // The rect is as wide as the full text or the control, whichever is larger, plus 2. Its
      // start is moved left by the scroll offset.
      var rect = new Rect2(x - s, 0, Math.Max(all, Size.X) + 2, h);
      if (Shadow)
        Assets.DrawText(this, new(rect.Position + Vector2.One, rect.Size), part, font,
          Colors.Black, format with { NoClip = true });
      Assets.DrawText(this, rect, part, font,
        Colors.White, format with { NoClip = true });
    }
  }
}
