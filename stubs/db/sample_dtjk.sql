-- Sample day baselines (DTJK) for the type-5 meters of G5: today's JRL is the live total less
-- yesterday's row, ZRL yesterday's row less the one before.
insert into pgflow_total (rtime, station_id, jld_id, flowtotal) values
    (current_date - 1, 'G5', '0', 1000),
    (current_date - 2, 'G5', '0', 900),
    (current_date - 1, 'G5', '1', 2000);
