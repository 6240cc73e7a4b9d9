using System;

internal sealed class TextVariant : DataValue {
    private string text;

    public TextVariant() : base(13) {
    }

    public string GetText() {
        return text;
    }

    public void SetText(string value) {
        this.text = value;
    }

    public override sealed Object GetValue() {
        return GetText();
    }

    public override sealed void SetValue(Object value) {
        SetText((String)value);
    }

    public override DataValue CopyFrom(DataValue source) {
        // Runs before the kind check, so an unsupported source still overwrites this state before
        // the throw.
        auz(source.bgz());
        switch (source.auz()) {
            // 13 is the tag this class passes to its base constructor.
            case 13:
                SetText(((TextVariant)source).GetText());
                break;
            case 26:
                SetText((String)((DoubleValue)source).axt());
                break;
            default:
                // Any kind other than text or double throws.
                throw new System.ArgumentOutOfRangeException();
        }
        return this;
    }

    public override DataValue Clone() {
        TextVariant copy = new TextVariant();
        copy.SetText(this.text);
        copy.auz(bgz());
        return copy;
    }
}
