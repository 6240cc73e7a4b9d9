/*
 * Holds a single char as a ValueBase of kind 18, exposing it both typed and boxed, and converts
 * into it from other ValueBase kinds in CopyFrom.
 */
using System;

namespace obvimex {
    sealed class CharValue: ValueBase {
		private char ch_;

		public CharValue() : base(18) {
		}

		public Char GetValue() {
			return ch_;
		}

		public void SetValue(char char_) {
			this.ch_ = char_;
		}

		public override object GetObject() {
			return GetValue();
		}

		/// <summary>
		/// Convert.ToChar throws for numbers outside 0 to 65535 and for strings whose length is not
		/// one.
		/// </summary>
		public override void SetObject(object char_) {
			SetValue(Convert.ToChar(char_));
		}

		public override ValueBase CopyFrom(ValueBase v_) {
			this.SetTag(v_.GetTag());
			switch (v_.GetKind()) {
				case 9:
					SetValue((char) Convert.ToInt32(((BoolVariant)v_).GetFlag()));
					break;
				case 20:
					SetValue((char) ((CounterValue)v_).GetValue());
					break;
				case 11:
					SetValue((char) ((NumericValue)v_).Value());
					break;
				case 8:
					SetValue((char) ((ShortValue)v_).GetValue());
					break;
				case 7:
					SetValue((char) ((UIntValue)v_).Value());
					break;
				case 12:
					SetValue((char) ((UInt64Holder)v_).ReadValue());
					break;
				case 14:
					SetValue((char) ((UShortVariant)v_).GetValue());
					break;
				case 2:
					SetValue((char) (int) ((NativeIntValue)v_).Value());
					break;
				case 21:
					SetValue((char) (uint) ((NativeUIntValue)v_).GetValue());
					break;
				case 26:
					SetValue(Convert.ToChar(((ValueHolder2)v_).ReadValue()));
					break;
				case 22:
					SetValue((char) ((SByteValue)v_).GetValue());
					break;
				case 25:
					SetValue((char) ((IntegerValue)v_).GetValue());
					break;
				case 18:
					SetValue(((CharValue)v_).GetValue());
					break;
				case 10:
					SetValue(Convert.ToChar((object) ((EnumValue)v_).GetValue()));
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
			return this;
		}

		public override ValueBase Clone() {
			CharValue v = new CharValue();
            v.SetValue(ch_);
			v.SetTag(GetTag());
            return v;
		}
    }
}
