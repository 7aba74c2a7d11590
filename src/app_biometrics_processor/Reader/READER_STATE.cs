/*
 * Reader states as integer codes: non-negative codes name progress and outcome steps, negative
 * ones failures, grouped by thousands, e.g. 4001 REGISTERING versus -4001 NOT_REGISTERED.
 */
namespace app_biometrics_processor.Reader {
    public enum READER_STATE {
        IDDLE = 1000, INITIALIZING = 1001, QUEUED = 1003, STARTED = 1004, CAPTURING = 3001, CHECKING_TEMPLATE=3002, REGISTERING = 4001, VALIDATING = 5001, REGISTERED = 4101, VALIDATED = 5101,
        NO_READERS = -1001, MISSING_SDK=-1002, QUEUE_FULL=-1003, EXPIRED_TOKEN=-2001, INVALID_TOKEN=-2002, ABORTED=-3001, TIMEOUT=-3002, INVALID_TEMPLATE=-3003, UNEXPECTED_RESULT = -3005,  NOT_REGISTERED=-4001, NO_MATCH=-5001, API_ERROR=-6001
    }
}
