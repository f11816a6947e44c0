namespace PstViewer.Infrastructure.Pst
{
    public enum PstFormatGeneration
    {
        Unknown = 0,
        AnsiOutlook97To2002 = 1,
        UnicodeOutlook2003To2010 = 2,
        Unicode4KOutlook2013To365 = 3
    }
}
