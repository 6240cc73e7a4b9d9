/*
 * Stores one string behind the ValueBase interface, passing kind 13 to the base constructor; the
 * object accessors and both copy paths go through GetText and SetText.
 */
using System;

internal sealed class TextVariant : ValueBase {
    private string text;

    public TextVariant() : base(13) {
    }

    public string GetText() {
        return text;
    }

    public void SetText(string value) {
        this.text = value;
    }

    public override sealed Object GetObject() {
        return GetText();
    }

    public override sealed void SetObject(Object value) {
        // A non-string argument makes this cast throw InvalidCastException, while null is stored
        // as is.
        SetText((String)value);
    }

    public override ValueBase CopyFrom(ValueBase source) {
        // The tag is copied first, so it changes even when an unsupported kind then throws; a
        // kind-26 source's ReadValue result must be a string or null.
        SetTag(source.GetTag());
        switch (source.GetKind()) {
            case 13:
                SetText(((TextVariant)source).GetText());
                break;
            case 26:
                SetText((String)((ValueHolder2)source).ReadValue());
                break;
            default:
                // Any kind other than text or object throws.
                throw new System.ArgumentOutOfRangeException();
        }
        return this;
    }

    public override ValueBase Clone() {
        TextVariant copy = new TextVariant();
        copy.SetText(this.text);
        copy.SetTag(GetTag());
        return copy;
    }
}
