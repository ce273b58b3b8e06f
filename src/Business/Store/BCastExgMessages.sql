-- Exchange broadcast messages (BCAST_MSG_STRING) that MIS sends, one row each.
CREATE TABLE IF NOT EXISTS BCastExgMessages (
    Id serial PRIMARY KEY,
    MarketSegmentID integer NOT NULL,
    MsgCode integer NOT NULL,
    TimeStamp bigint NOT NULL,
    ActionCode text NOT NULL,
    MsgLength integer NOT NULL,
    Message text NOT NULL,
    ReceivedAt timestamp NOT NULL DEFAULT now()
);
