namespace SharpH265;

// The part of seq_parameter_set_rbsp() that the other syntax structures read back.
public class SeqParameterSetRbsp
{
    public ulong NumShortTermRefPicSets { get; set; }
}
