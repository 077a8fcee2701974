namespace iPrntRenderer
{
    /// <summary>
    /// Life cycle of a job part; JobPart.changeJobState decides which moves are allowed.
    /// </summary>
    public enum JobState
    {
        INVALID, CREATED, WAITING, CONVERTING, CONVERTED, CONVERSION_FAILED, SUBMITTING, SUBMITTED,
        SUBMITTED_CONVERSION_FAILED, SUBMIT_FAILED, SUBMIT_FAILED_CONVERSION_FAILED
    };
}
