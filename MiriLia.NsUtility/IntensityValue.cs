namespace MiriLia.NsUtility
{
    /// <summary>
    /// A node of the binary tree of colour intensities walked by IntensityValueWalker: the root
    /// holds 128 and each level halves the step, ChildA below and ChildB above its parent's value
    /// (128; 64, 192; 32, 96, 160, 224; ...). Children are built when first read.
    /// </summary>
    public class IntensityValue
    {
        private readonly int _level;
        private IntensityValue _childA;
        private IntensityValue _childB;

        public IntensityValue(IntensityValue parent, int value, int level)
        {
            Parent = parent;
            Value = value;
            _level = level;
        }

        public IntensityValue Parent { get; }
        public int Value { get; }
        public IntensityValue ChildA => _childA ??= new IntensityValue(this, Value - Step, _level + 1);
        public IntensityValue ChildB => _childB ??= new IntensityValue(this, Value + Step, _level + 1);

        private int Step => 128 >> _level;
    }
}
